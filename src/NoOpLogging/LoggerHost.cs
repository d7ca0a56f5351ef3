/*
 * A logger that meets the IMASLogable contract but whose Log method ignores every entry, so it can
 * be passed wherever a logger is required.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;

namespace NoOpLogging {
  internal static class LoggerHost {
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class NullLogger : IMASLogable {
      void IMASLogable.Log(LogEntry entry) {
      }
    }
  }
}
