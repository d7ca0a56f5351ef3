using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Core;
namespace Telsavik.MAS.OscillationSourceLocation
{
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class OscillationSourceLocation : Analytic
  {
    internal DateTime time;
    internal Dictionary<string, ODStore> odstoredict;
    internal FSharpFunc<System.DateTime, Core.Result> curriedCompute;

    public override void Load(DateTime timeIn, IReadOnlyDictionary<string, DerivedSignal> derivedsignaldict)
    {
      // Kept for ComputeResult, which runs the curried function at this time.
      time = timeIn;
      // Only the stored detector results go to the algorithm; the derived signals passed in are
      // ignored.
      global::Implementation.oslAlgorithmLoad(odstoredict);
    }

    public override void Load(DateTime timeIn, IReadOnlyDictionary<string, DerivedSignal> derivedsigdict, Dictionary<string, Core.Result> _arg1)
    {
      // Calling this overload always throws.
      NotImplementedException e = new NotImplementedException();
      throw e;
    }

    public override void ResetAnalytic()
    {
    }

    public override void ResetBuffers()
    {
    }

    public override Core.Result ComputeResult()
    {
      // Throws if curriedCompute was never assigned.
      return this.curriedCompute.Invoke(this.time);
    }
  }
}
