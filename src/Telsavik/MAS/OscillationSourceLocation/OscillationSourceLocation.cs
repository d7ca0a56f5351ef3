/*
 * Runs oscillation source location as an analytic. The constructor builds a dictionary of ODStore
 * entries from the configured branches, the detectors and the branch info, then builds a compute
 * function from the definition and that dictionary. Load records the time and passes the
 * dictionary to the load routine. ComputeResult calls the compute function with that stored time,
 * so Load must run before it or the time is the default DateTime.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using OscillationSupport;
using Telsavik.MAS.Configuration;
namespace Telsavik.MAS.OscillationSourceLocation
{
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class OscillationSourceLocation : Analytic
  {
    internal DateTime time;
    internal Dictionary<string, ODStore> odstoredict;
    internal FSharpFunc<System.DateTime, Result> curriedCompute;

    public OscillationSourceLocation(AnalyticParamDefinition adef, OscillationDetector.OscillationDetector[] ods, Dictionary<string, BranchAdditionalInfo> branchinfodict)
      : base(adef, 1)
    {
      // The cast throws InvalidCastException if adef is any other definition type.
      var definition = (OscillationSourceLocationParamDefinition)adef;
      odstoredict = new Dictionary<string, ODStore>();
      // Runs the builder once for each configured branch to fill odstoredict before the compute
      // function is created from it.
      SeqModule.Iterate(new OscillationHelpers.OdStoreBuilder(ods, branchinfodict, odstoredict), definition.Branches);
      curriedCompute = new OscillationHelpers.OscillationSourceLocationCompute(definition, odstoredict);
    }

    protected override void Load(DateTime timeIn, IReadOnlyDictionary<string, DerivedSignal> derivedsignaldict)
    {
      time = timeIn;
      Implementation.oslAlgorithmLoad(odstoredict);
    }

    protected override void Load(DateTime timeIn, IReadOnlyDictionary<string, DerivedSignal> derivedsigdict, Dictionary<string, Result> results)
    {
      // Only the two-argument Load is supported; this overload always throws.
      throw new NotImplementedException();
    }

    public override void ResetAnalytic()
    {
    }

    public override void ResetBuffers()
    {
    }

    protected override Result ComputeResult()
    {
      return this.curriedCompute.Invoke(this.time);
    }
  }
}
