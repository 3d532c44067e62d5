/*
 * Keeps the 60-day trial record in two places: a DPAPI-protected file and a binary HKCU value,
 * both holding the same encoded bytes. Open reads both, keeps the earliest start and latest
 * last-seen time, evaluates the merged record with TrialPolicy, then writes it back to both
 * places.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace JalnoLin {
 sealed class TrialRecord { public DateTime Started, LastSeen; public string Id; }
 public sealed class TrialStatus { public bool IsLicensed { get; internal set; } public bool IsPerpetual { get; internal set; } public string Company { get; internal set; } public DateTime StartedUtc { get; internal set; } public DateTime ExpiresUtc { get; internal set; } public int RemainingDays { get; internal set; } public bool Expired { get; internal set; } }
 /// <summary>
 /// Throws when the clock is more than five minutes behind the stored last-seen or start time.
 /// Expiry is start plus 60 days and remaining days round up and never go below 0, so 0.5 days left
 /// reports 1, and reaching day 60 reports Expired with 0.
 /// </summary>
 static class TrialPolicy { internal static TrialStatus Evaluate(DateTime started, DateTime last, DateTime now){ if(now.AddMinutes(5)<last||now.AddMinutes(5)<started)throw new InvalidOperationException("Датумот на компјутерот е вратен наназад. Поставете точен датум и повторно стартувајте."); DateTime exp=started.AddDays(60);return new TrialStatus{StartedUtc=started,ExpiresUtc=exp,Expired=now>=exp,RemainingDays=Math.Max(0,(int)Math.Ceiling((exp-now).TotalDays))}; } }
 sealed class TrialRepository {
  /// <summary>
  /// Decoding succeeds only with this same entropy and under the same Windows user.
  /// </summary>
  static readonly byte[] entropy=Encoding.UTF8.GetBytes("PELNELIN.KroenjeLite.Demo.v1.2026");
  readonly string file, registryPath; readonly Func<DateTime> clock;
  internal TrialRepository(string filePath,string registryKey,Func<DateTime> utcClock){file=filePath;registryPath=registryKey;clock=utcClock;}
  byte[] Encode(TrialRecord r){return ProtectedData.Protect(Encoding.UTF8.GetBytes("1|"+r.Started.Ticks+"|"+r.LastSeen.Ticks+"|"+r.Id),entropy,DataProtectionScope.CurrentUser);}
  TrialRecord Decode(byte[] data){
   string[] f=Encoding.UTF8.GetString(ProtectedData.Unprotect(data,entropy,DataProtectionScope.CurrentUser)).Split('|');
   // A record needs exactly four fields: version "1", two tick counts and a GUID id. Any other
   // shape counts as corrupt.
   Guid guid; long s,l; if(f.Length!=4||f[0]!="1"||!long.TryParse(f[1],out s)||!long.TryParse(f[2],out l)||!Guid.TryParse(f[3],out guid))throw new InvalidDataException();
   var r=new TrialRecord{Started=new DateTime(s,DateTimeKind.Utc),LastSeen=new DateTime(l,DateTimeKind.Utc),Id=f[3]};
   if(r.LastSeen<r.Started)throw new InvalidDataException();return r;
  }
  internal TrialStatus Open(){
   TrialRecord fromFile=null,fromRegistry=null; bool corrupt=false;
   if(File.Exists(file))try{fromFile=Decode(File.ReadAllBytes(file));}catch{corrupt=true;}
   using(RegistryKey key=Registry.CurrentUser.OpenSubKey(registryPath))if(key!=null&&key.GetValue("TrialState")!=null)try{fromRegistry=Decode((byte[])key.GetValue("TrialState"));}catch{corrupt=true;}
   DateTime now=clock();TrialRecord rec;
   // If neither copy decodes but one existed and failed, the method throws instead of starting a
   // new trial. Only when both are absent does it begin a fresh record at the current time.
   if(fromFile==null&&fromRegistry==null){if(corrupt)throw new InvalidOperationException("Податоците за демо-периодот се оштетени. Повторната инсталација не го обновува демо-периодот.");rec=new TrialRecord{Started=now,LastSeen=now,Id=Guid.NewGuid().ToString("D")};}
   else{ rec=fromFile??fromRegistry;
    // When the registry holds the earlier start, its start and id are used along with the later of
    // the two last-seen times. In every case the result's last-seen time is the latest found in
    // either copy.
    if(fromRegistry!=null&&fromRegistry.Started<rec.Started)rec=new TrialRecord{Started=fromRegistry.Started,LastSeen=rec.LastSeen>fromRegistry.LastSeen?rec.LastSeen:fromRegistry.LastSeen,Id=fromRegistry.Id};
    else if(fromRegistry!=null&&fromRegistry.LastSeen>rec.LastSeen)rec.LastSeen=fromRegistry.LastSeen;
    if(fromFile!=null&&fromFile.LastSeen>rec.LastSeen)rec.LastSeen=fromFile.LastSeen;}
   // The check uses the stored last-seen time before it is advanced, and last-seen only moves
   // forward, so setting the clock back later still trips the five-minute rule.
   TrialStatus result=TrialPolicy.Evaluate(rec.Started,rec.LastSeen,now);if(now>rec.LastSeen)rec.LastSeen=now;byte[] data=Encode(rec);
   Directory.CreateDirectory(Path.GetDirectoryName(file));string tmp=file+".tmp-"+Guid.NewGuid().ToString("N");File.WriteAllBytes(tmp,data);
   if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);
   using(RegistryKey key=Registry.CurrentUser.CreateSubKey(registryPath)) key.SetValue("TrialState",data,RegistryValueKind.Binary);
   return result; } } }
