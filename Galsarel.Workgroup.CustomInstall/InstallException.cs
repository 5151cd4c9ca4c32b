/*
 * Exception carrying a description and, optionally, the inner exception that caused it.
 */
using System;

namespace Galsarel.Workgroup.CustomInstall
{
    public class InstallException : Exception
    {
        public InstallException(string description) : base(description) { }

        /// <summary>
        /// Keeps the causing exception available through InnerException.
        /// </summary>
        public InstallException(string description, Exception inner) : base(description, inner) { }


    }
}
