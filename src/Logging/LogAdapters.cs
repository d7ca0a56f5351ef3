/*
 * Supplies an IMASLogable whose Log discards each entry.
 */
using Microsoft.FSharp.Core;
using System;
using System.Runtime.CompilerServices;
using Telsavik.MAS.Configuration;

namespace Logging
{
    internal static class LogAdapters
    {
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal sealed class NoOpLogger : IMASLogable
        {
            /// <summary>
            /// The empty body drops entries unchecked, so even a null entry raises no error.
            /// </summary>
            void IMASLogable.Log(LogEntry entry)
            {
            }
        }
    }
}
