/*
 * Holds one content row as returned by the database queries, with its published languages as one
 * pipe-separated string.
 */
using System;

namespace IxteMex.Optimizely.Search.Models
{
    public class ContentSummary
    {
        public int IdInt { get; set; }
        public Guid IdGuid { get; set; }
        public int ContentTypeId { get; set; }
        public string ContentTypeName { get; set; }
        public string ContentTypeBase { get; set; }
        public bool Deleted { get; set; }
        public string PublishedLanguages { get; set; }
        /// <summary>
        /// Split on first read and then cached, so 'en|sv' gives [en, sv]; null when
        /// PublishedLanguages is null.
        /// </summary>
        public string[] LanguageCodes
        {
            get
            {
                if (_languageCodes == null)
                {
                    _languageCodes = PublishedLanguages?.Split('|');
                }

                return _languageCodes;
            }
        }
        private string[] _languageCodes = null;
    }
}
