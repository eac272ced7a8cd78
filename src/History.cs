/*
 * Records a finished local checkup as a UTC start time plus one mark for each of six fixed
 * categories. It writes the checkup as one pipe-separated line and reads a line back only if
 * re-encoding it gives the same text. Decode parses the text and then calls the same constructor
 * as direct creation, so both paths enforce the same rules. Compare pairs two checkups by category
 * within time limits, and each Difference decides whether its labels may be compared or are
 * withheld, and records why.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenveZa
{
 internal enum HealthState{Clear=0,Review=1,Unknown=2,NotApplicable=3}
 internal static class HomeVersion
 {
  internal const string Release="0.5.4";
  internal const string Binary="0.5.4.0";
 }
}

namespace RenveZa.History
{
 public enum Origin{CompletedLocal=1,Example,Canceled,Imported}
 public enum Mark{NoAlert=1,Review,Incomplete,LimitedReview,NotApplicable}
 /// <summary>
 /// Flags, so reasons from both sides combine with OR. Any nonzero value withholds the comparison.
 /// </summary>
 [Flags]public enum Limits{None=0,MissingCoverage=1,NotApplicable=2,SharedWindow=4}
 public enum Comparison{Withheld,SameLabel,DifferentLabel}

 public sealed class Checkup
 {
  /// <summary>
  /// Decode compares this limit against the string's character count before any parsing.
  /// </summary>
  internal const int MaxBytes=256;
  public readonly DateTimeOffset StartedUtc;
  static readonly string[] Keys=new[]{"storage","memory","stability","hardware","updates","battery"};
  static readonly TimeSpan Lookback=TimeSpan.FromDays(7);
  const string Header="TSPCA-H1|HomeRules1|CompletedLocal|",Format="yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
  private readonly Mark[] values;
  public Checkup(Origin origin,DateTimeOffset started,params Reading[] rows)
  {
   if(origin!=Origin.CompletedLocal)throw new ArgumentException("Only completed local checks qualify.");
   if(started<DateTimeOffset.MinValue+Lookback)throw new ArgumentException("Invalid check time.");
   if(rows==null||rows.Length!=Keys.Length)throw new ArgumentException("Six rows required.");
   // The array starts zeroed, and no Mark has the value 0, so 0 marks a slot that no row has
   // filled yet.
   StartedUtc=started.ToUniversalTime();values=new Mark[Keys.Length];
   // Each row's key selects its slot. A null row, an unknown key, an already filled slot or an
   // undefined mark throws. With six rows, six keys and no repeats, every slot ends up filled.
   foreach(var r in rows){int i=r==null?-1:Array.IndexOf(Keys,r.Key);if(i<0||values[i]!=0||!Enum.IsDefined(typeof(Mark),r.Value))throw new ArgumentException("Duplicate or invalid category or status.");if(r.Value==Mark.NotApplicable&&Keys[i]!="battery")throw new ArgumentException("Only battery can be inapplicable.");values[i]=r.Value;}
   // For example, five Incomplete rows with battery NotApplicable are rejected.
   if(!values.Any(v=>v==Mark.NoAlert||v==Mark.Review||v==Mark.LimitedReview))throw new ArgumentException("No usable observation.");
  }
  public string Encode()
  {
   // Rows follow the Keys order and use enum names, as in "storage=NoAlert|memory=Review".
   return Header+StartedUtc.ToString(Format,CultureInfo.InvariantCulture)+"|"+string.Join("|",Keys.Select((key,i)=>key+"="+values[i]));
  }
  public static Checkup Decode(string text)
  {
   if(text==null||text.Length>MaxBytes||!text.StartsWith(Header,StringComparison.Ordinal))throw new FormatException("Unsupported checkup format, origin or rule set.");
   var p=text.Substring(Header.Length).Split('|');DateTimeOffset t;
   if(p.Length!=Keys.Length+1||!DateTimeOffset.TryParseExact(p[0],Format,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out t))throw new FormatException("Invalid time or row count.");
   var rows=new Reading[Keys.Length];
   for(int i=0;i<Keys.Length;i++){Mark v;string pre=Keys[i]+"=";if(!p[i+1].StartsWith(pre,StringComparison.Ordinal)||!Enum.TryParse(p[i+1].Substring(pre.Length),false,out v)||!Enum.IsDefined(typeof(Mark),v))throw new FormatException("Invalid row.");rows[i]=new Reading(Keys[i],v);}
   Checkup c;try{c=new Checkup(Origin.CompletedLocal,t,rows);}catch(ArgumentException){throw new FormatException("Invalid observations.");}
   // Enum.TryParse also accepts digits, so "storage=1" parses. Encode writes "NoAlert", though, so
   // this check rejects that text.
   if(c.Encode()!=text)throw new FormatException("Use the exact local checkup format.");return c;
  }
  public static ReadOnlyCollection<Difference> Compare(Checkup earlier,Checkup later,DateTimeOffset asOf,bool ownerConfirmsSameComputer)
  {
   if(!ownerConfirmsSameComputer)throw new ArgumentException("Confirm both checks came from the same PC.");
   if(earlier==null||later==null||earlier.StartedUtc>=later.StartedUtc||later.StartedUtc>asOf)throw new ArgumentException("Choose distinct checks in time order. Verify the clock.");
   // For example, a baseline 20 days old with a later check 3 hours old passes. A later check that
   // is 2 days old throws.
   if(asOf-earlier.StartedUtc>TimeSpan.FromDays(30)||asOf-later.StartedUtc>TimeSpan.FromDays(1))throw new ArgumentException("Choose a baseline within 30 days and a recent check within 24 hours.");
   // The windows overlap when the gap is at most seven days, so a gap of exactly 7 days counts as
   // overlap.
   bool overlap=later.StartedUtc-earlier.StartedUtc<=Lookback;
   var result=new List<Difference>();
   // Only stability, updates and hardware can receive the shared-window reason.
   for(int i=0;i<Keys.Length;i++){string k=Keys[i];bool testTimed=k=="stability"||k=="updates"||k=="hardware";result.Add(new Difference(k,earlier.values[i],later.values[i],testTimed&&overlap));}
   return result.AsReadOnly();
  }
 }
 /// <summary>Factual result, not a verdict.</summary>
 public sealed class Difference
 {
  public readonly string Key;
  public readonly Mark Earlier;
  public readonly Mark Later;
  public readonly Limits Reasons;
  public readonly Comparison Result;
  internal Difference(string key,Mark earlier,Mark later,bool overlap)
   {Key=key;Earlier=earlier;Later=later;Reasons=Coverage(earlier)|Coverage(later)|(overlap?Limits.SharedWindow:0);Result=Reasons!=0?Comparison.Withheld:earlier==later?Comparison.SameLabel:Comparison.DifferentLabel;}
  static Limits Coverage(Mark value)
  {
   if(value==Mark.NotApplicable)return Limits.NotApplicable;
   // Incomplete and LimitedReview both count as missing coverage.
   return value==Mark.NoAlert||value==Mark.Review?Limits.None:Limits.MissingCoverage;
  }
 }
}
