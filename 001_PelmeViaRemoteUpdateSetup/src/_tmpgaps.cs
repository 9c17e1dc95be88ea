// TEMPORARY placeholder so that the project compiles while UpdateEngine is written.
using System;
namespace PelmeVia.Remote.UpdateSetup { static class UpdateEngine{ public static string DiagnosticsLogPath{get{return "";}} public static void Log(string s,Exception e){} public static string[] LoadPackage(string p,string h,string e){throw new NotImplementedException();} public static void Install(string[] f,string d,string e,Action<string> p){} public static void CreateOrUpdateShortcut(string d,string e){} } }
