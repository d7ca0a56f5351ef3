/*
 * Holds per-branch string metadata tied to a line id. The id is fixed by the constructor, while
 * four name strings are set later through plain get/set properties and stay null until assigned.
 */
using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
namespace Telsavik.MAS.OscillationSourceLocation{
  [Serializable]
  [AllowNullLiteral]
  [NoEquality]
  [NoComparison]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class BranchAdditionalInfo
  {
    /// <summary>
    /// Internal with no public property, so only code in the same assembly can read the line id.
    /// </summary>
    internal string lineid;
    internal string mwdSigName;
    internal string mwodName;
    internal string addSigName;
    internal string adodName;

    /// <summary>
    /// Sets only the line id; no other field is checked or filled here.
    /// </summary>
    public BranchAdditionalInfo(string lineid)
    {
      this.lineid = lineid;
    }

    public string MWDSigName{
      get
      {
        return this.mwdSigName;
      }
      set
      {
        this.mwdSigName = value;
      }
    }

    public string MWODName
    {
      get
      {
        return this.mwodName;
      }
      set
      {
        this.mwodName = value;
      }
      }

    public string ADDSigName
    {
      get
      {
        return this.addSigName;
      }
      set
      {
        this.addSigName = value;
      }
    }

    public string ADODName
    {
      get
      {
        return this.adodName;
      }
      set
      {
        this.adodName = value;
      }
    }
  }
}
