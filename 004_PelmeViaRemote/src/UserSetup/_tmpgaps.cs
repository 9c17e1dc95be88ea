// TEMPORARY placeholder so that the project compiles while SetupEngine is written.
using System;
namespace PelmeVia.Remote.UserSetup { sealed class SetupEngine{ public sealed class Bundle{} public Bundle ReadBundle(string p){throw new NotImplementedException();} public TransferDocument ValidateProfile(Bundle b,string pw){throw new NotImplementedException();} public string Install(Bundle b,TransferDocument d,string pw,string existing,string dest,Action<string> progress,bool shortcut,bool local,string newPassword){throw new NotImplementedException();} } }
