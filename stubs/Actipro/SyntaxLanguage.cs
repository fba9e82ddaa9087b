// Stand-in for the third-party code-editor control and its text framework (see README).
// Languages keep the services registered on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ActiproSoftware.Text.Analysis.Implementation;

namespace ActiproSoftware.Text.Implementation
{
    public class SyntaxLanguage
    {
        private static readonly SyntaxLanguage _plainText = new SyntaxLanguage("PlainText");
        private readonly List<KeyValuePair<Type, object>> _services = new List<KeyValuePair<Type, object>>();

        public SyntaxLanguage(string key)
        {
            Key = key;
        }

        public static SyntaxLanguage PlainText
        {
            get { return _plainText; }
        }

        public string Key { get; }

        /// <summary>
        /// Registers the service under <typeparamref name="T"/>, replacing any service registered
        /// under that type before.
        /// </summary>
        public void RegisterService<T>(T service)
        {
            _services.RemoveAll(s => s.Key == typeof(T));
            _services.Add(new KeyValuePair<Type, object>(typeof(T), service));
        }

        /// <summary>
        /// The service registered under <typeparamref name="T"/>, or else the first registered
        /// service of that type.
        /// </summary>
        public T GetService<T>() where T : class
        {
            foreach (KeyValuePair<Type, object> service in _services)
            {
                if (service.Key == typeof(T))
                {
                    return (T)service.Value;
                }
            }
            return GetServices<T>().FirstOrDefault();
        }

        public IEnumerable<T> GetServices<T>() where T : class
        {
            return _services.Select(s => s.Value).OfType<T>().ToList();
        }

        public void RegisterIndentProvider(IIndentProvider indentProvider)
        {
            RegisterService<IIndentProvider>(indentProvider);
        }

        public IIndentProvider GetIndentProvider()
        {
            return GetService<IIndentProvider>();
        }

        public void RegisterLineCommenter(LineBasedLineCommenter lineCommenter)
        {
            RegisterService<LineBasedLineCommenter>(lineCommenter);
        }

        public void RegisterTextFormatter(ITextFormatter textFormatter)
        {
            RegisterService<ITextFormatter>(textFormatter);
        }

        public void RegisterStructureMatcher(StructureMatcher structureMatcher)
        {
            RegisterService<StructureMatcher>(structureMatcher);
        }
    }

    public class LineBasedLineCommenter
    {
        public string StartDelimiter { get; set; }
    }

    public class ClassificationType : IClassificationType
    {
        public ClassificationType(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    /// <summary>
    /// Reads a language definition; the stand-in reads nothing from it and gives a language
    /// with no services.
    /// </summary>
    public class SyntaxLanguageDefinitionSerializer
    {
        public SyntaxLanguage LoadFromStream(Stream stream)
        {
            return new SyntaxLanguage("LanguageDefinition");
        }
    }
}

namespace ActiproSoftware.Text.Analysis.Implementation
{
    public class StructureMatcher
    {
        public int OpenCurlyBraceTokenId { get; set; }

        public int CloseCurlyBraceTokenId { get; set; }

        public int OpenParenthesisTokenId { get; set; }

        public int CloseParenthesisTokenId { get; set; }

        public int OpenSquareBraceTokenId { get; set; }

        public int CloseSquareBraceTokenId { get; set; }
    }
}
