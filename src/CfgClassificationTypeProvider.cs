using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using System;

namespace RobotStudio.UI.Rapid
{
    #region CfgClassificationTypeProvider class

    /// <summary>
    /// Provides implementations of the <see cref="IClassificationType" /> interface for the language.
    /// </summary>
    public static class CfgClassificationTypeProvider
    {
        #region Private Fields

        /// <summary>
        /// Created once in the static constructor and shared, so highlighting registrations key on
        /// these exact instances.
        /// </summary>
        private static IClassificationType _default;
        private static IClassificationType _comment;
        private static IClassificationType _migrationComment;
        private static IClassificationType _type;
        private static IClassificationType _attrib;
        private static IClassificationType _stringLiteral;
        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes the <see cref="CfgClassificationTypeProvider" /> class.
        /// </summary>
        static CfgClassificationTypeProvider()
        {
            _default = new ClassificationType("CfgDefault");
            _comment = new ClassificationType("CfgComment");
            _migrationComment = new ClassificationType("CfgMigrationComment");
            _type = new ClassificationType("CfgType");
            _attrib = new ClassificationType("CfgAttrib");
            _stringLiteral = new ClassificationType("CfgStringLiteral");
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets an implementation of the <see cref="IClassificationType" /> interface used by the CFG language.
        /// </summary>
        /// <value>A <see cref="IClassificationType" /> that can be used by the CFG language.</value>
        public static IClassificationType Default
        {
            get { return _default; }
        }

        /// <summary>
        /// Gets an implementation of the <see cref="IClassificationType" /> interface used by the CFG language.
        /// </summary>
        /// <value>A <see cref="IClassificationType" /> that can be used by the CFG language.</value>
        public static IClassificationType Comment
        {
            get { return _comment; }
        }

        /// <summary>
        /// Gets an implementation of the <see cref="IClassificationType" /> interface used by the CFG language.
        /// </summary>
        /// <value>A <see cref="IClassificationType" /> that can be used by the CFG language.</value>
        public static IClassificationType MigrationComment
        {
            get { return _migrationComment; }
        }

        /// <summary>
        /// Gets an implementation of the <see cref="IClassificationType" /> interface used by the CFG language.
        /// </summary>
        /// <value>A <see cref="IClassificationType" /> that can be used by the CFG language.</value>
        public static IClassificationType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Gets an implementation of the <see cref="IClassificationType" /> interface used by the CFG language.
        /// </summary>
        /// <value>A <see cref="IClassificationType" /> that can be used by the CFG language.</value>
        public static IClassificationType Attrib
        {
            get { return _attrib; }
        }

        /// <summary>
        /// Gets an implementation of the <see cref="IClassificationType" /> interface used by the CFG language.
        /// </summary>
        /// <value>A <see cref="IClassificationType" /> that can be used by the CFG language.</value>
        public static IClassificationType StringLiteral
        {
            get { return _stringLiteral; }
        }
        #endregion
    }

    #endregion
}
