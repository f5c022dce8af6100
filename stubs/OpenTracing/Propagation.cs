// Stand-in for the OpenTracing package, which NuGet here does not serve: only the members this agent calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace OpenTracing.Propagation
{
    /// <summary>
    /// Marks a carrier format; the type parameter is the carrier type.
    /// </summary>
    public interface IFormat<TCarrier>
    {
    }

    /// <summary>
    /// A carrier of string key/value pairs, such as message attributes or HTTP headers.
    /// </summary>
    public interface ITextMap : IEnumerable<KeyValuePair<string, string>>
    {
        void Set(string key, string value);
    }

    public static class BuiltinFormats
    {
        public static readonly IFormat<ITextMap> TextMap = new Format<ITextMap>("TEXT_MAP");

        private sealed class Format<TCarrier> : IFormat<TCarrier>
        {
            private readonly string name;

            public Format(string name)
            {
                this.name = name;
            }

            public override string ToString()
            {
                return GetType().Name + "{" + name + "}";
            }
        }
    }

    /// <summary>
    /// Writes injected entries into a dictionary. It is write-only, as in OpenTracing.
    /// </summary>
    public class TextMapInjectAdapter : ITextMap
    {
        private readonly IDictionary<string, string> dictionary;

        public TextMapInjectAdapter(IDictionary<string, string> dictionary)
        {
            this.dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
        }

        public void Set(string key, string value)
        {
            dictionary[key] = value;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            throw new NotSupportedException(nameof(TextMapInjectAdapter) + " should only be used with Tracer.Inject");
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Reads entries to extract from a dictionary. It is read-only, as in OpenTracing.
    /// </summary>
    public class TextMapExtractAdapter : ITextMap
    {
        private readonly IDictionary<string, string> dictionary;

        public TextMapExtractAdapter(IDictionary<string, string> dictionary)
        {
            this.dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
        }

        public void Set(string key, string value)
        {
            throw new NotSupportedException(nameof(TextMapExtractAdapter) + " should only be used with Tracer.Extract");
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
