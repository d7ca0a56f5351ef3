/*
 * Checks a configuration of input signals, derived signals and analytics for consistency, and
 * computes a SHA-256 fingerprint of its XML form. Validate runs three stages in order: input
 * signal names, then derived signals against the input signals, then analytics against both. It
 * stops early when an earlier stage has reported problems, because later stages index dictionaries
 * directly by name. Each check returns its own list of ValidationMessage entries and also writes
 * each entry to a shared static logger. ValidateAnalytics changes the configuration it is given by
 * removing surplus Oscillation Source Location analytics before checking references between
 * analytics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace Telsavik.MAS.Configuration
{
   /// <summary>
   /// Stateless apart from the static logger on the next line. Every message is logged when it is
   /// created, errors through Error and warnings through Warn, and is also returned to the caller.
   /// </summary>
   public static class Validator
   {private static Common.Logging.ILog _log = Common.Logging.LogManager.GetLogger("MASConfiguration");

      /// <summary>
      /// Builds one XML document from the configuration and hashes its UTF-8 text, so two
      /// configurations with the same definitions in the same order give the same 64-character
      /// lowercase hex string. Analytics are grouped into four sections by their runtime type, so
      /// the order of sections is fixed but the order inside each section follows the
      /// configuration's list order.
      /// </summary>
      public static string GetHashSha256(IMASConfiguration cfg)
      {
         // Each section carries a fixed ver attribute of 2.0, and the angle jump threshold is
         // written as text inside the derived signal section. Changing any element name, attribute
         // or the order of sections changes every hash produced.
         XDocument toHash = new XDocument();
         toHash.Add(
            new XElement("masconfig",
               new XElement("inputsignaldef",
                  new XAttribute("ver", "2.0"),
                  cfg.InputSignalDefinitions.Select((insig) => { return new XElement(insig.ToXml()); })),
               new XElement("derivedsignaldef",
                  new XAttribute("ver", "2.0"),
                  new XElement("anglejumpthreshold", cfg.AngleJumpThreshold.ToString()),
                  cfg.DerivedSignalDefinitions.Select((dsig) => { return new XElement(dsig.ToXml()); })),
               new XElement("mmparamdef",
                  new XAttribute("ver", "2.0"),
                  cfg.AnalyticParamDefinitions.Where((mmpdef) => mmpdef is ModeMeterParamDefinition).Select((mmpdef) => { return new XElement(mmpdef.ToXml()); })),
               new XElement("odparamdef",
                  new XAttribute("ver", "2.0"),
                  cfg.AnalyticParamDefinitions.Where((odpdef) => odpdef is OscillationDetectorParamDefinition).Select((odpdef) => { return new XElement(odpdef.ToXml()); })),
               new XElement("efparamdef",
                  new XAttribute("ver", "2.0"),
                  cfg.AnalyticParamDefinitions.Where((efpdef) => efpdef is EnergyFlowParamDefinition).Select((efpdef) => { return new XElement(efpdef.ToXml()); })),
               new XElement("itaparamdef",
                  new XAttribute("ver", "2.0"),
                  cfg.AnalyticParamDefinitions.Where((itapdef) => itapdef is InverseTimeAlarmParamDefinition).Select((itapdef) => { return new XElement(itapdef.ToXml()); }))
            ));

         // DisableFormatting leaves out indentation and line breaks, so the hashed bytes depend
         // only on the XML content and not on layout.
         byte[] bytes = System.Text.Encoding.UTF8.GetBytes(toHash.ToString(SaveOptions.DisableFormatting));
         SHA256Managed crypto = new SHA256Managed();
         // ComputeHash returns 32 bytes for SHA-256.
         byte[] computedHashBytes = crypto.ComputeHash(bytes);
         string hex = string.Empty;
         foreach (var b in computedHashBytes)
         {
            // Each byte becomes two lowercase hex digits, so 0x0A becomes "0a" and 32 bytes become
            // 64 characters.
            hex += string.Format("{0:x2}", b);
         }
         return hex;
      }

      /// <summary>
      /// Returns every message found, both errors and warnings; an empty list means the
      /// configuration passed. The stages must keep this order, because each one assumes the names
      /// checked before it are unique and resolvable.
      /// </summary>
      public static List<ValidationMessage> Validate(IMASConfiguration cfg)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();

         messageList.AddRange(ValidateInputSignals(cfg));
         // Each stage depends on the one before it having no errors. Later stages build dictionaries
         // keyed by name and look names up directly, so a duplicate or unknown name found earlier
         // would make them throw instead of reporting.
         if (messageList.Count > 0) { return messageList; }

         messageList.AddRange(ValidateDerivedSignals(cfg));
         // After the derived signal stage only errors stop the run, so a warning such as a small
         // angle jump threshold still lets the analytics be checked.
         if (messageList.Any(m => m.Severity == ValidationMessage.SeverityLevel.Error)) { return messageList; }

         messageList.AddRange(ValidateAnalytics(cfg));
         return messageList;
      }

      /// <summary>
      /// HashSet.Add returns false when the name is already present, so this both records the name
      /// and reports whether it was seen before. For names A, B, A, only the third call returns
      /// true.
      /// </summary>
      internal static bool IsDuplicateName(string name, HashSet<string> nameset)
      {
         return !nameset.Add(name);
      }

      /// <summary>
      /// Reports one error for each repeated occurrence, not one per name, so three input signals
      /// named V1 give two errors.
      /// </summary>
      internal static List<ValidationMessage> ValidateInputSignals(IMASConfiguration cfg)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         HashSet<string> nameset = new HashSet<string>();

         foreach (var insig in cfg.InputSignalDefinitions)
         {
            if(IsDuplicateName(insig.Name, nameset))
            {
               var msg = string.Format("The list of InputSignalDefinitions has a duplicate name '{0}'.", insig.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage{ Severity = ValidationMessage.SeverityLevel.Error, Element = "InputSignalDefinition", Name=insig.Name, Message = msg});
            }
         }
         return messageList;

      }

      internal static List<ValidationMessage> ValidateDerivedSignals(IMASConfiguration cfg)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         
         // Dictionary.Add throws on a duplicate key. This is reached only after
         // ValidateInputSignals found nothing, so the input signal names are unique here.
         Dictionary<string, InputSignalDefinition> insigdic = new Dictionary<string, InputSignalDefinition>();
         foreach (var insig in cfg.InputSignalDefinitions) insigdic.Add(insig.Name, insig);

         HashSet<string> nameset = new HashSet<string>();
         // Only the first derived signal with a given name is checked further; later ones with the
         // same name produce only the duplicate error.
         foreach (var dsig in cfg.DerivedSignalDefinitions)
         {
            if (IsDuplicateName(dsig.Name, nameset))
            {
               var msg = string.Format("The list of DerivedSignalDefinitions has a duplicate name '{0}'.", dsig.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name=dsig.Name, Message = msg });
            }
            else
            { 
               // Remembers the count so the next line can tell whether the unknown-input check
               // added anything.
               int known = messageList.Count;
               messageList.AddRange(DerivedSignalUsesKnownInputSignals(dsig, insigdic));
               // Returns at once, skipping every remaining derived signal, when a formula names an
               // unknown input signal. The checks that follow index insigs directly and would
               // throw KeyNotFoundException on a missing name.
               if (messageList.Count > known) { return messageList; }

               messageList.AddRange(PowerDerivedSignalHasAVoltageAndACurrent(dsig, insigdic));
               messageList.AddRange(PowerDerivedSignalVandIHaveSameBaseFreq(dsig, insigdic));
               messageList.AddRange(AngleDerivedSignalMustBePhasor(dsig, insigdic));
               messageList.AddRange(AngleDerivativeDerivedSignalContainsOnlyVoltages(dsig, insigdic));

               // The threshold check runs once for each derived signal that reaches this branch. A
               // bad threshold therefore yields one message per such signal, and none at all when
               // there are no derived signals.
               messageList.AddRange(AngleJumpThresholdIsValid(cfg.AngleJumpThreshold));
            }
         }
         return messageList;

      }

      /// <summary>
      /// The first element of each formula component is required, and the second is checked only
      /// when it is not null. A component whose two names are both unknown gives two errors.
      /// </summary>
      internal static List<ValidationMessage> DerivedSignalUsesKnownInputSignals(DerivedSignalDefinition dsig, Dictionary<string, InputSignalDefinition> insigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         foreach (var dsigcomp in dsig.Formula)
         {
            if (!(insigs.ContainsKey(dsigcomp.Item1)))
            {
               var msg = string.Format("The element '{0}' in the formula of the derived signal '{1}' does not exist in the input signal list.", dsigcomp.Item1, dsig.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
            }
            if (dsigcomp.Item2 != null && !(insigs.ContainsKey(dsigcomp.Item2)))
            {
               var msg = string.Format("The element '{0}' in the formula of the derived signal '{1}' does not exist in the input signal list.", dsigcomp.Item2, dsig.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
            }
         }
         return messageList;

      }

      /// <summary>
      /// Applies only to MW and MVar signals. The indexer lookups rely on
      /// DerivedSignalUsesKnownInputSignals having already passed for this signal.
      /// </summary>
      internal static List<ValidationMessage> PowerDerivedSignalHasAVoltageAndACurrent(DerivedSignalDefinition dsig, Dictionary<string, InputSignalDefinition> insigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         if (dsig.Type == DerivedSignalType.MW || dsig.Type == DerivedSignalType.MVar)
         {
            foreach (var formulacomp in dsig.Formula)
            {
               // A power signal whose formula component has no second element is reported as
               // lacking a current.
               if (!(insigs[formulacomp.Item1].Units.IsVoltagePhasor()))
               {
                  var msg = string.Format("The first element in the formula of a power derived signal must be a voltage. The derived signal '{0}' has an improper input signal '{1}'.", dsig.Name, formulacomp.Item1);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }
               // The null test comes first, so a missing second element is reported without being
               // looked up in the dictionary; the message then shows an empty name.
               if (formulacomp.Item2 == null || !(insigs[formulacomp.Item2].Units.IsCurrentPhasor()))
               {
                  var msg = string.Format("The second element in the formula of a power derived signal must be a current. The derived signal '{0}' has an improper input signal '{1}'.", dsig.Name, formulacomp.Item2);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }
            }
         }
         return messageList;

      }

      /// <summary>
      /// Applies only to MW and MVar signals. Works out one base frequency for the whole formula
      /// and then checks each component's voltage and current sample rates against it and against
      /// each other.
      /// </summary>
      internal static List<ValidationMessage> PowerDerivedSignalVandIHaveSameBaseFreq(DerivedSignalDefinition dsig, Dictionary<string, InputSignalDefinition> insigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         if (dsig.Type == DerivedSignalType.MW || dsig.Type == DerivedSignalType.MVar)
         {
            // Zero means no base has been found yet. It is set from the first voltage whose rate
            // is recognised and is not changed afterwards.
            int basefreq = 0;
            // Sample rates that mark a 50 Hz based or a 60 Hz based system. A rate of 10 sps is
            // treated as a base of its own.
            var f50rates = new HashSet<int>() {25,50,100};
            var f60rates = new HashSet<int>() {30,60,120};
            foreach (var formulacomp in dsig.Formula)
            {
               int Vrate = 0;
               int Irate = 0;
               // Vrate stays zero unless the first element is a voltage phasor, and Irate stays
               // zero unless a second element exists and is a current phasor.
               if (insigs[formulacomp.Item1].Units.IsVoltagePhasor())
               {
                  Vrate = insigs[formulacomp.Item1].SampleRate;
                  if(basefreq < 10)
                  {
                     if (Vrate == 10) { basefreq = 10;}
                     if (f50rates.Contains(Vrate)) { basefreq = 50; }
                     if (f60rates.Contains(Vrate)) { basefreq = 60; }
                  }
               }
               if (formulacomp.Item2 != null && insigs[formulacomp.Item2].Units.IsCurrentPhasor())
               {Irate = insigs[formulacomp.Item2].SampleRate;}

               // Returns the messages found so far, skipping any remaining components, when this
               // component lacks a voltage or a current or no base has been established. An
               // unrecognised first voltage rate such as 200 leaves basefreq at zero and ends the
               // check here.
               if (Vrate < 10 || Irate < 10 || basefreq < 10) { return messageList; }

               // The checks below are independent, so one component can add more than one message.
               // For components (V 50, I 25) then (V 60, I 60): the first sets basefreq to 50 and
               // passes; the second fails only the 60 Hz base test, because 60 is a 60 Hz rate but
               // basefreq is 50.
               if (Vrate == 10 && basefreq != 10)
               {
                  var msg = string.Format("Base frequency for all inputs in the formula must be the same. The derived signal '{0}' has an improper sample rate combination 'V = {1}', 'basefreq = {2}'.", dsig.Name, Vrate, basefreq);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }

               if (Vrate == 10 && Irate != 10)
               {
                  var msg = string.Format("When V is 10 sps, then I must also be 10 sps. The derived signal '{0}' has an improper sample rate combination 'V = {1}', 'I = {2}'.", dsig.Name, Vrate, Irate);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }

               if (f50rates.Contains(Vrate) && basefreq != 50)
               {
                  var msg = string.Format("Base frequency for all inputs in the formula must be the same. The derived signal '{0}' has an improper sample rate combination 'V = {1}', 'basefreq = {2}'.", dsig.Name, Vrate, basefreq);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }

               if (f50rates.Contains(Vrate) && !f50rates.Contains(Irate))
               {
                  var msg = string.Format("When V is from a 50Hz system, then I must also be 50Hz based. The derived signal '{0}' has an improper sample rate combination 'V = {1}', 'I = {2}'.", dsig.Name, Vrate, Irate);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }

               if (f60rates.Contains(Vrate) && basefreq != 60)
               {
                  var msg = string.Format("Base frequency for all inputs in the formula must be the same. The derived signal '{0}' has an improper sample rate combination 'V = {1}', 'basefreq = {2}'.", dsig.Name, Vrate, basefreq);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }

               if (f60rates.Contains(Vrate) && !f60rates.Contains(Irate))
               {
                  var msg = string.Format("When V is from a 60Hz system, then I must also be 60Hz based. The derived signal '{0}' has an improper sample rate combination 'V = {1}', 'I = {2}'.", dsig.Name, Vrate, Irate);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }
            }
         }
         return messageList;

      }

      /// <summary>
      /// Applies only to Angle signals, and only the first element of each component is checked; it
      /// may be either a voltage or a current phasor.
      /// </summary>
      internal static List<ValidationMessage> AngleDerivedSignalMustBePhasor(DerivedSignalDefinition dsig, Dictionary<string, InputSignalDefinition> insigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         if (dsig.Type == DerivedSignalType.Angle)
         {
            foreach (var formulacomp in dsig.Formula)
            {
               if (!(insigs[formulacomp.Item1].Units.IsVoltagePhasor()) && !(insigs[formulacomp.Item1].Units.IsCurrentPhasor()))
               {
                  var msg = string.Format("The first element in the formula of an angle derived signal must be a voltage or a current. The derived signal '{0}' has an improper input signal '{1}'.", dsig.Name, formulacomp.Item1);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }
            }
         }
         return messageList;

      }

      /// <summary>
      /// Applies only to AngleDerivative signals; the first element of each component must be a
      /// voltage phasor, and any second element is not examined.
      /// </summary>
      internal static List<ValidationMessage> AngleDerivativeDerivedSignalContainsOnlyVoltages(DerivedSignalDefinition dsig, Dictionary<string, InputSignalDefinition> insigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         if (dsig.Type == DerivedSignalType.AngleDerivative)
         {
            foreach (var formulacomp in dsig.Formula)
            {
               if (!(insigs[formulacomp.Item1].Units.IsVoltagePhasor()))
               {
                  var msg = string.Format("The first element in the formula of an anglederivative derived signal must be a voltage. The derived signal '{0}' has an improper input signal '{1}'.", dsig.Name, formulacomp.Item1);
                  _log.Error(msg);
                  messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "DerivedSignalDefinition", Name = dsig.Name, Message = msg });
               }
            }
         }
         return messageList;

      }

      /// <summary>
      /// Negative values are errors and values strictly between 0 and 1 are warnings. Exactly 0 and
      /// anything from 1 upward produce no message, so 0.5 warns while 0 passes.
      /// </summary>
      internal static List<ValidationMessage> AngleJumpThresholdIsValid(double ajt)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         if (ajt < 0.0)
         {
            var msg = "The angle jump threshold must not be less than zero.";
            _log.Error(msg);
            messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "AngleJumpThreshold", Name = string.Empty, Message = msg });
         }
         else if (ajt > 0.0 && ajt < 1.0)
         {
            var msg = string.Format("The angle jump threshold, {0}, is abnormally small. This may adversely impact performance of angle derivative derived signal types. You may notice a high bad data percent for angle derivatives.", ajt);
            _log.Warn(msg);
            messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Warning, Element = "AngleJumpThreshold", Name = string.Empty, Message = msg });
         }
         return messageList;

      }

      /// <summary>
      /// Reached only when the earlier stages reported no errors. It checks each analytic's
      /// references, limits Oscillation Source Location analytics to one, and then checks
      /// references between analytics against the reduced list.
      /// </summary>
      internal static List<ValidationMessage> ValidateAnalytics(IMASConfiguration cfg)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();

         // ToDictionary throws on duplicate keys. Input and derived signal names are known to be
         // unique by the time this stage runs.
         Dictionary<string, InputSignalDefinition> insigdic = cfg.InputSignalDefinitions.ToDictionary((insig) => { return insig.Name; }, (insig) => insig);
         Dictionary<string, DerivedSignalDefinition> dsigdic = cfg.DerivedSignalDefinitions.ToDictionary((dsig) => { return dsig.Name; }, (dsig) => dsig);

         HashSet<string> nameset = new HashSet<string>();
         // Counts Oscillation Source Location definitions in list order. The first is kept, and
         // each later one is queued for removal with a warning.
         int oslanacount = 0;
         List<AnalyticParamDefinition> analyticstoremove = new List<AnalyticParamDefinition>();
         foreach (var adef in cfg.AnalyticParamDefinitions)
         {
            // A duplicate analytic gets only the duplicate error. It stays in the list, so later
            // name lookups still find an analytic with that name.
            if (IsDuplicateName(adef.Name, nameset))
            {
               var msg = string.Format("The list of AnalyticParamDefinitions has a duplicate name '{0}'.", adef.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "AnalyticParamDefinition", Name=adef.Name, Message = msg });
            }
            else
            {
               messageList.AddRange(AnalyticHasValidDerivedSignals(adef,dsigdic));

               if (adef is ModeMeterParamDefinition)
               {
                  var mm = (ModeMeterParamDefinition)adef;
                  messageList.AddRange(MMDerivedSigsMustBeSameBaseFreq(mm, dsigdic, insigdic));
                  messageList.AddRange(MMProbeSigMustBeMagType(mm, dsigdic));
               }
               if(adef is EnergyFlowParamDefinition)
               {
                  var ef = (EnergyFlowParamDefinition)adef;
                  messageList.AddRange(EFInputSigsMustExist(ef, insigdic));
               }
               if(adef is OscillationSourceLocationParamDefinition)
               {
                  var osl = (OscillationSourceLocationParamDefinition)adef;
                  oslanacount++;
                  if(oslanacount > 1)
                  {
                     analyticstoremove.Add(adef);
                     var msg = string.Format("Only one Oscillation Source Location analytic is allowed. The OSL named '{0}' was ignored.", adef.Name);
                     _log.Warn(msg);
                     messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Warning, Element = "AnalyticParamDefinition", Name = adef.Name, Message = msg });
                  }
                  // Runs for every Oscillation Source Location definition, including one just
                  // queued for removal, so its input signal errors are still reported.
                  messageList.AddRange(OSLInputSigsMustExist(osl,insigdic));
               }
            }
         }
         // these might be duplicate OSL analytics.
         foreach(var analytic in analyticstoremove) { cfg.AnalyticParamDefinitions.Remove(analytic); }

         // Run this check only after we have a list of valid accessible analytics.
         foreach(var adef in cfg.AnalyticParamDefinitions)
         {
            // Analytics whose target list is null or empty are skipped. Because this runs after
            // removal, a target naming an Oscillation Source Location analytic that was just
            // removed is reported as missing.
            if(adef.TargetAnalyticNames != null && adef.TargetAnalyticNames.Count > 0)
            {messageList.AddRange(AnalyticHasValidTargetAnalytics(adef, cfg.AnalyticParamDefinitions));}
         }

         return messageList;
      }

      /// <summary>
      /// Reports one error for each target derived signal name that does not appear in the derived
      /// signal list.
      /// </summary>
      internal static List<ValidationMessage> AnalyticHasValidDerivedSignals(AnalyticParamDefinition adef, Dictionary<string, DerivedSignalDefinition> dsigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         foreach (var analyticcomp in adef.TargetDerivedSignalNames)
         {
            if (!(dsigs.ContainsKey(analyticcomp)))
            {
               var msg = string.Format("The DerivedSignal '{0}' in the definition of the analytic '{1}' does not exist in the derived signal list.", analyticcomp, adef.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "AnalyticParamDefinition", Name = adef.Name, Message = msg });
            }
         }
         return messageList;

      }

      /// <summary>
      /// Searches the whole list by name for each target, so an analytic that names itself as a
      /// target passes this check.
      /// </summary>
      internal static List<ValidationMessage> AnalyticHasValidTargetAnalytics(AnalyticParamDefinition adef, List<AnalyticParamDefinition> alladefs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         foreach (var target in adef.TargetAnalyticNames)
         {
            if (!alladefs.Exists((d) => d.Name == target))
            {
               var msg = string.Format("The Analytic '{0}' used as a target in the definition of the analytic '{1}' does not exist in the list of valid analytics.", target, adef.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "AnalyticParamDefinition", Name = adef.Name, Message = msg });
            }
         }
         return messageList;

      }

      /// <summary>
      /// Works out each target derived signal's rate from the first input signal of its first
      /// formula component, mapping 25, 50 and 100 to 50 and 30, 60 and 120 to 60. Other rates,
      /// including 10, are compared as they are. Targets that are missing from either dictionary
      /// are skipped.
      /// </summary>
      internal static List<ValidationMessage> MMDerivedSigsMustBeSameBaseFreq(ModeMeterParamDefinition adef, Dictionary<string, DerivedSignalDefinition> dsigs, Dictionary<string, InputSignalDefinition> insigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         
         int basefreq = 0;
         string dsigwithbasefreq = "";
         bool failed = false;

         var f50rates = new HashSet<int>() { 25, 50, 100 };
         var f60rates = new HashSet<int>() { 30, 60, 120 };

         foreach (var analyticcomp in adef.TargetDerivedSignalNames)
         {
            if (dsigs.ContainsKey(analyticcomp) && insigs.ContainsKey(dsigs[analyticcomp].Formula.First().Item1))
            {
               int rate = insigs[dsigs[analyticcomp].Formula.First().Item1].SampleRate;
               if (f50rates.Contains(rate)) { rate = 50; }
               if (f60rates.Contains(rate)) { rate = 60; }

               // A base below 10 is treated as unset, so a recorded rate such as 5 is replaced by
               // the next signal's rate. The signal that sets the base then compares equal to
               // itself.
               if (basefreq < 10)
               {
                  basefreq = rate; // record the base frequency.
                  dsigwithbasefreq = analyticcomp;
               }
               // compare it with the recorded base frequency.
               if (rate != basefreq)
               {
                  failed = true;
               }
            }
         }

         // At most one error is produced however many signals differ, and it names the signal that
         // set the base. For targets at 30, 60 and 25 sps the rates become 60, 60 and 50, so the
         // base is 60 and the third signal causes the failure.
         if (failed)
         {
            var msg = string.Format("All mode meter inputs must use the same system base frequency, or all must be 10 sps. The definition for the mode meter '{0}' contains derived signals from mixed system bases. Base freq is assumed to be {1}, based upon the derived signal named '{2}'.", adef.Name, basefreq, dsigwithbasefreq);
            _log.Error(msg);
            messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "ModeMeterParamDefinition", Name = adef.Name, Message = msg });
         }

         return messageList;
      }

      /// <summary>
      /// Produces at most one message, and only when the probing signal names an existing derived
      /// signal whose type is not Magnitude.
      /// </summary>
      internal static List<ValidationMessage> MMProbeSigMustBeMagType(ModeMeterParamDefinition adef, Dictionary<string, DerivedSignalDefinition> dsigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();
         // An unknown or missing probe name passes silently here, because only a probe that exists is checked
         // for Magnitude type.
         if (adef.DerivedSignalNameForProbingSignal != null && dsigs.ContainsKey(adef.DerivedSignalNameForProbingSignal))
         {
            if (dsigs[adef.DerivedSignalNameForProbingSignal].Type != DerivedSignalType.Magnitude)
            {
               var msg = string.Format("The DerivedSignalNameForProbingSignal '{0}' in the definition of the mode meter '{1}' is not of type Magnitude.", adef.DerivedSignalNameForProbingSignal, adef.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "ModeMeterParamDefinition", Name = adef.Name, Message = msg });
            }
         }

         return messageList;

      }

      /// <summary>
      /// Checks every line of the energy flow group on its own; a line whose voltage and current
      /// inputs are both unknown yields two errors.
      /// </summary>
      internal static List<ValidationMessage> EFInputSigsMustExist(EnergyFlowParamDefinition adef, Dictionary<string, InputSignalDefinition> insigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();

         foreach(var line in adef.Lines)
         {
            if(!(insigs.ContainsKey(line.VInput)))
            {
               var msg = string.Format("The VInput '{0}' in the line '{1}' of the energy flow group '{2}' does not exist.", line.VInput, line.LineID, adef.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "EnergyFlowParamDefinition", Name = adef.Name, Message = msg });
            }
            if(!(insigs.ContainsKey(line.IInput)))
            {
               var msg = string.Format("The IInput '{0}' in the line '{1}' of the energy flow group '{2}' does not exist.", line.IInput, line.LineID, adef.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "EnergyFlowParamDefinition", Name = adef.Name, Message = msg });
            }
         }
         return messageList;

      }

      /// <summary>
      /// Checks every branch of the Oscillation Source Location definition; a branch missing both
      /// its voltage and current inputs yields two errors.
      /// </summary>
      internal static List<ValidationMessage> OSLInputSigsMustExist(OscillationSourceLocationParamDefinition adef, Dictionary<string, InputSignalDefinition> insigs)
      {
         List<ValidationMessage> messageList = new List<ValidationMessage>();

         foreach (var line in adef.Branches)
         {
            if (!(insigs.ContainsKey(line.VInput)))
            {
               var msg = string.Format("The VInput '{0}' in the line '{1}' of the OSL definition '{2}' does not exist.", line.VInput, line.BranchID, adef.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "OscillationSourceLocationParamDefinition", Name = adef.Name, Message = msg });
            }
            if (!(insigs.ContainsKey(line.IInput)))
            {
               var msg = string.Format("The IInput '{0}' in the line '{1}' of the OSL definition '{2}' does not exist.", line.IInput, line.BranchID, adef.Name);
               _log.Error(msg);
               messageList.Add(new ValidationMessage { Severity = ValidationMessage.SeverityLevel.Error, Element = "OscillationSourceLocationParamDefinition", Name = adef.Name, Message = msg });
            }
         }
         return messageList;

      }
      
   } // public static class Validator.
} // namespace Telsavik.MAS.Configuration.
