/*
 * Hooks assembly resolution so that the BouncyCastle.Cryptography library is loaded from an
 * embedded resource when first needed, then runs the setup window on the UI thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PelmeVia.Remote.UserSetup
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            Boot();
        }

        /// <summary>
        /// Kept out of Main so that SetupForm and its dependencies are bound only after the resolve
        /// handler is registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Boot()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Any other assembly name returns null, leaving resolution to the runtime.
            if (!args.Name.StartsWith("BouncyCastle.Cryptography,",
                    StringComparison.OrdinalIgnoreCase))
                return null;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Setup.BouncyCastle.dll"))
            {
                if (s == null) return null;
                byte[] buf = new byte[s.Length];
                int read = 0, r;
                while (read < buf.Length && (r = s.Read(buf, read, buf.Length - read)) > 0) read += r;
                // A short read yields null instead of loading a truncated image.
                return (read == buf.Length) ? Assembly.Load(buf) : null;
            }
        }
    }
}
