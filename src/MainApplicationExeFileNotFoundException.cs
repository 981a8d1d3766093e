/*
 * Exception carrying the path of a missing main application executable, thrown by
 * MainAppManager.StartMainApp before it launches a process. Constructors that take only a path
 * format it into the message mask. The parameterless one uses the plain default message and leaves
 * FilePath null.
 */
using System;
using System.Runtime.Serialization;

namespace Calmezo.Connector
{
    /// <summary>
    /// The exception that is thrown when main executable file is not found.
    /// </summary>
    [Serializable]
    public class MainApplicationExeFileNotFoundException : System.ApplicationException
    {
        #region Fields
        public const string DefaultMessage =
            "Main application executable file was not found.";
        public const string DefaultMessageMask =
            "Main application executable file was not found on path '{0}'.";

        /// <summary>
        /// Set only through constructors; the private setter keeps it read-only to callers.
        /// </summary>
        private string m_filePath;
        #endregion

        #region Public properties
        public string FilePath
        {
            get { return m_filePath; }
            private set { m_filePath = value; }
        }
        #endregion

        #region Constructors
        public MainApplicationExeFileNotFoundException()
            : base(DefaultMessage) { }

        /// <summary>
        /// For a path X\a.exe the message reads: Main application executable file was not found on
        /// path 'X\a.exe'.
        /// </summary>
        public MainApplicationExeFileNotFoundException(string filePath)
            : this(filePath,
                String.Format(DefaultMessageMask, filePath))
        {  }

        public MainApplicationExeFileNotFoundException(string filePath, string message)
            : base(message)
        {
            FilePath = filePath;
        }

        public MainApplicationExeFileNotFoundException(
            string filePath,
            Exception innerException)
            : this(filePath,
                String.Format(DefaultMessageMask, filePath),
                innerException)
        { }

        /// <summary>
        /// The message is used as given, and the path is stored separately so handlers can read it
        /// without parsing text.
        /// </summary>
        public MainApplicationExeFileNotFoundException(
            string filePath,
            string message,
            Exception innerException)
            : base(message, innerException)
        {
            FilePath = filePath;
        }

        protected MainApplicationExeFileNotFoundException(
            SerializationInfo info,
            StreamingContext context)
            : base (info, context) { }
        #endregion
    }
}
