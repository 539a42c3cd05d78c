/*
 * Host example: does Windows Installer's part for one custom action on a machine without it.
 * Usage: InstallerHost <Namespace.Type.Method> [NAME=VALUE ...]
 * Sets the properties (msi.dll stand-in), holds Global\_MSIExecute while the action runs, calls
 * the action with a session handle and exits with the action's return code.
 */
using System.Reflection;
using InstallerCustomActions;

if (args.Length == 0)
{
    Console.WriteLine("Usage: InstallerHost <Namespace.Type.Method> [NAME=VALUE ...]");
    return 2;
}

const string handle = "1";
var session = new MsiSession(handle);
foreach (var property in args.Skip(1))
{
    int equals = property.IndexOf('=');
    session.SetProperty(property.Substring(0, equals), property.Substring(equals + 1));
}

int dot = args[0].LastIndexOf('.');
var type = typeof(MsiSession).Assembly.GetType("InstallerCustomActions." + args[0].Substring(0, dot), true)!;
var method = type.GetMethod(args[0].Substring(dot + 1), BindingFlags.Public | BindingFlags.Static, new[] { typeof(string) })!;

using var installerMutex = new Mutex(true, @"Global\_MSIExecute");
int result = (int)method.Invoke(null, new object[] { handle })!;
installerMutex.ReleaseMutex();
Console.WriteLine($"[host] {args[0]} returned {result}");
return result;
