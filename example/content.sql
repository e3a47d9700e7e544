-- Example content for the host: two content types in en and sv, one language version not
-- published (Status 2), one deleted item, with their properties (Type: 0 Boolean, 1 Number,
-- 2 FloatNumber, 3 Date, 4 String, 5 LongString).
INSERT INTO tblContentType (pkID, [Name], Base) VALUES (1, 'ArticlePage', 'Page'), (2, 'NewsPage', 'Page');
INSERT INTO tblLanguageBranch (pkID, LanguageID) VALUES (1, 'en'), (2, 'sv');
INSERT INTO tblContent (pkID, ContentGUID, fkContentTypeID, Deleted) VALUES
  (1, '3f2504e0-4f89-41d3-9a0c-0305e82c3301', 1, 0),
  (2, '3f2504e0-4f89-41d3-9a0c-0305e82c3302', 1, 0),
  (3, '3f2504e0-4f89-41d3-9a0c-0305e82c3303', 1, 1),
  (4, '7c9e6679-7425-40de-944b-e07fc1f90ae1', 2, 0),
  (5, '7c9e6679-7425-40de-944b-e07fc1f90ae2', 2, 0);
INSERT INTO tblContentLanguage (fkContentID, fkLanguageBranchID, [Status]) VALUES
  (1, 1, 4), (1, 2, 4), (2, 1, 4), (2, 2, 2), (3, 1, 4), (4, 1, 4), (4, 2, 4), (5, 1, 4);
INSERT INTO tblContentProperty (fkContentID, fkLanguageBranchID, [Name], [Type], [Value]) VALUES
  (1, 1, 'Title', 4, 'Getting started'), (1, 1, 'Views', 1, '120'), (1, 1, 'Featured', 0, '1'),
  (1, 2, 'Title', 4, 'Kom igång'), (1, 2, 'Views', 1, '45'), (1, 2, 'Featured', 0, '0'),
  (2, 1, 'Title', 4, 'Advanced topics'), (2, 1, 'Body', 5, 'A longer text about advanced topics.'),
  (2, 2, 'Title', 4, 'Fördjupning'),
  (3, 1, 'Title', 4, 'Retired article'),
  (4, 1, 'Headline', 4, 'Release 2.0'), (4, 1, 'Rating', 2, '4.5'), (4, 1, 'PublishedOn', 3, '2026-12-01T09:00:00Z'),
  (4, 2, 'Headline', 4, 'Version 2.0'), (4, 2, 'Rating', 2, '4.0'), (4, 2, 'PublishedOn', 3, '2026-12-01T09:00:00Z'),
  (5, 1, 'Headline', 4, 'Maintenance window'), (5, 1, 'Summary', 4, NULL);
