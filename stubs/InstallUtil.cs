// Stand-in for Windows' installutil, the installer host. Mono's installutil gives an installer no
// Context and no /name=value parameters, and Mono's Installer runs no child installer, so
// MyWindowsService's installer (its ServiceName parameter, its ServiceInstaller's AfterInstall)
// cannot run there.
// This host runs each [RunInstaller] installer of the assembly and its child installers through
// their BeforeInstall and AfterInstall steps, with a Context holding the parameters. It registers
// nothing: there is no service control manager here (see ServiceController.cs).
// Usage: mono InstallUtil.exe [/ServiceName=NAME] ASSEMBLY.exe
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

class InstallUtil
{
    static void call(Installer installer, string method, IDictionary state)
    {
        installer.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
    }

    static void install(Installer installer, InstallContext context, IDictionary state)
    {
        installer.Context = context;
        call(installer, "OnBeforeInstall", state);
        foreach (Installer child in installer.Installers)
            install(child, context, state);
        call(installer, "OnAfterInstall", state);
    }

    static int Main(string[] args)
    {
        InstallContext context = new InstallContext();
        string assembly = null;
        foreach (string arg in args)
        {
            string[] pair = arg.TrimStart('/', '-').Split(new char[] { '=' }, 2);
            if (pair.Length == 2)
                context.Parameters[pair[0]] = pair[1];
            else
                assembly = arg;
        }
        foreach (Type t in Assembly.LoadFrom(assembly).GetTypes())
        {
            RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute));
            if (run != null && run.RunInstaller && typeof(Installer).IsAssignableFrom(t))
            {
                install((Installer)Activator.CreateInstance(t), context, new Hashtable());
                Console.WriteLine("Installed " + t.FullName);
            }
        }
        return 0;
    }
}
