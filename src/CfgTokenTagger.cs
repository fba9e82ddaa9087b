using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Utility;
using System;
using System.Linq;

namespace RobotStudio.UI.Rapid
{
    #region CfgTokenTagger class

    /// <summary>
    /// Provides classifications for the tokens of a CFG document.
    /// </summary>
    public class CfgTokenTagger : TokenTagger
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the CfgTokenTagger class.
        /// </summary>
        /// <param name="document">The associated document.</param>
        public CfgTokenTagger(ICodeDocument document) : base(document)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the classification type for the specified token.
        /// </summary>
        /// <param name="token">The token to classify.</param>
        /// <returns>The classification type of the token.</returns>
        public override IClassificationType ClassifyToken(IToken token)
        {
            // Classification is per token; parse structure is not consulted here.
            switch (token.Id)
            {
                case (int)CfgTokenType.Comment:
                    // Comments starting exactly with "#MI:" are migration comments; leading
                    // whitespace inside the token prevents the match.
                    if (this.Document.CurrentSnapshot.GetSubstring(token.TextRange).StartsWith("#MI:"))
                        return CfgClassificationTypeProvider.MigrationComment;
                    return CfgClassificationTypeProvider.Comment;
                case (int)CfgTokenType.String:
                    return CfgClassificationTypeProvider.StringLiteral;
                case (int)CfgTokenType.Identifier:
                    // An identifier right after "-" is an attribute name; the offset check avoids
                    // reading before the start of the text.
                    if (token.StartOffset > 0 && this.Document.CurrentSnapshot.GetSubstring(token.StartOffset - 1, 1) == "-")
                        return CfgClassificationTypeProvider.Attrib;
                    return CfgClassificationTypeProvider.Default;
                default:
                    return CfgClassificationTypeProvider.Default;
            }
        }

        #endregion
    }

    #endregion

    #region CfgTokenTaggerProvider class

    /// <summary>
    /// Provides instances of the CfgTokenTagger class.
    /// </summary>
    public class CfgTokenTaggerProvider : TaggerProviderBase<CfgTokenTagger>, ICodeDocumentTaggerProvider
    {
        #region Public Methods

        /// <summary>
        /// Returns an aggregate tagger that's suitable for the specified code document.
        /// </summary>
        /// <typeparam name="T">The type of <see cref="ITag" /> the tagger supports.</typeparam>
        /// <param name="document">The <see cref="ICodeDocument" />.</param>
        /// <returns>
        /// An <see cref="ITagger{T}" /> instance that's suitable for the specified file or document.
        /// </returns>
        public ITagger<T> GetTagger<T>(ICodeDocument document) where T : ITag
        {
            // Check to see if this tagger is suitable for the specified tag
            if (typeof(ITagger<T>).IsAssignableFrom(typeof(CfgTokenTagger)))
            {
                // Create a factory that can pass specific information to the tagger
                var taggerFactory = new CfgTaggerFactory(document);

                // Store the tagger inside the document's property dictionary so that we can return the tagger next time without creating a new one from scratch
                return document.Properties.GetOrCreateSingleton(
                   typeof(ITagger<ITokenTag>),
                    taggerFactory.CreateTagger) as ITagger<T>;
            }

            // Null tells the caller this provider does not supply taggers for the requested tag
            // type.
            return null;
        }
        #endregion

        #region CfgTaggerFactory class

        /// <summary>
        /// A factory that can be used to create instances of the CfgTokenTagger class.
        /// </summary>
        public class CfgTaggerFactory
        {
            private ICodeDocument _document;

            #region Constructor

            /// <summary>
            /// Initializes a new instance of the CfgTokenTaggerProvider.CfgTaggerFactory class.
            /// </summary>
            /// <param name="document">The associated document.</param>
            internal CfgTaggerFactory(ICodeDocument document)
            {
                _document = document;
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Creates a new instance of the CfgTokenTagger class.
            /// </summary>
            /// <returns>The new instance.</returns>
            public CfgTokenTagger CreateTagger()
            {
                // Called at most once per document because the result is cached in document
                // properties.
                return new CfgTokenTagger(_document);
            }

            #endregion
        }
        #endregion

    }

    #endregion
}
