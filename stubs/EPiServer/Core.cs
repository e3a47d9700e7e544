/*
 * Stand-in for the CMS's content model (not available here): content data with its property
 * collection, the property value types that the export reads, and the options that pick the
 * language a content item is loaded in. Only the members that src/ and example/ call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace EPiServer.Core
{
    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
    }

    /// <summary>
    /// Base class for the host's content types: starts with an empty property collection that the
    /// content loader fills.
    /// </summary>
    public abstract class ContentData : IContent
    {
        public PropertyDataCollection Property { get; } = new PropertyDataCollection();
    }

    public enum PropertyDataType
    {
        Boolean,
        Number,
        FloatNumber,
        Date,
        String,
        LongString
    }

    public class PropertyData
    {
        public string Name { get; set; }
        public PropertyDataType Type { get; set; }
        public object Value { get; set; }
        public bool IsNull => Value == null;
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties = new List<PropertyData>();

        public void Add(PropertyData property) => _properties.Add(property);

        public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class LoaderOption
    {
    }

    public class LoaderOptions : List<LoaderOption>
    {
    }

    public class LanguageLoaderOption : LoaderOption
    {
        public CultureInfo Language { get; private set; }

        public static LanguageLoaderOption Specific(CultureInfo language) => new LanguageLoaderOption { Language = language };
    }
}
