using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Tests share static state (the selected environment, the bridge, named pipes), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Static members only, so every test shares one gateway default, one repository root and one
/// temporary folder layout.
/// </summary>
internal static class TestSupport
{
    // The stand-in game server's address (README: SOULCHAIN_GATEWAY); nothing calls the configured public address.
    internal static string Gateway
    {
        get
        {
            // A blank value counts as unset, the same as a missing one.
            string value = Environment.GetEnvironmentVariable("SOULCHAIN_GATEWAY");
            if (String.IsNullOrWhiteSpace(value))
            {
                value = "127.0.0.1:8443";
                // Writing the default back means later reads in this process, and every child
                // process started after this, see the same address.
                Environment.SetEnvironmentVariable("SOULCHAIN_GATEWAY", value);
            }
            return value;
        }
    }

    // The repository root, above tests/SoulchainLauncher.Tests/bin/<configuration>/net48.
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

    // Starts a stand-in game server of its own on 127.0.0.1:port (stubs/GameServer/start.sh); returns its pid.
    internal static int StartStandIn(int port, string arguments)
    {
        var info = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "stubs", "GameServer", "start.sh") + "\" " + arguments) { UseShellExecute = false };
        info.EnvironmentVariables["SOULCHAIN_GATEWAY"] = "127.0.0.1:" + port;
        using (Process start = Process.Start(info)) { start.WaitForExit(); Assert.Equal(0, start.ExitCode); }
        // SOULCHAIN_STUB_HOME overrides the stub's home; otherwise it is ~/.soulchain-stub, where
        // start.sh leaves server-<port>.pid.
        string home = Environment.GetEnvironmentVariable("SOULCHAIN_STUB_HOME") ?? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".soulchain-stub");
        return int.Parse(File.ReadAllText(Path.Combine(home, "server-" + port + ".pid")).Trim());
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. The listener stops before returning so
        // the caller can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static string NewDirectory(string name)
    {
        // The GUID suffix keeps every call's folder distinct across tests and repeated runs.
        string path = Path.Combine(Path.GetTempPath(), "soulchain-tests", name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // A DELTARUNE folder as Steam leaves it: data.win, DELTARUNE.exe and the chapter folders.
    internal static string FakeGameRoot()
    {
        string root = NewDirectory("game");
        File.WriteAllText(Path.Combine(root, "data.win"), "vanilla data");
        File.WriteAllText(Path.Combine(root, "DELTARUNE.exe"), "vanilla runner");
        // Makes chapter1_windows through chapter5_windows.
        for (int chapter = 1; chapter <= 5; chapter++)
            Directory.CreateDirectory(Path.Combine(root, "chapter" + chapter + "_windows"));
        return root;
    }

    internal static object Call(object target, string name, params object[] args)
    {
        // Passing a Type calls a static method, invoked with a null instance.
        Type type = target as Type ?? target.GetType();
        MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        try { return method.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    internal static T Get<T>(object target, string name)
    {
        // Instance fields only. An unknown name throws NullReferenceException here.
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
    }

    internal static void Set(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }

    // Runs a form on its own STA thread with a message loop, hands it to drive on that thread, then closes it.
    internal static void OnUiThread(Func<Form> create, Action<Form> drive)
    {
        Exception failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                using (Form form = create())
                {
                    bool shown = false;
                    form.Shown += delegate
                    {
                        // Mono raises Shown again on every Show (a restore from the tray): drive once.
                        if (shown) return;
                        shown = true;
                        try { drive(form); }
                        catch (Exception error) { failure = error; }
                        finally
                        {
                            // The launcher closes for real (not to the tray), ending its agent session and bridge ownership.
                            FieldInfo force = form.GetType().GetField("forceClose", BindingFlags.Instance | BindingFlags.NonPublic);
                            if (force != null) force.SetValue(form, true);
                            // BeginInvoke defers the close until this Shown handler has returned.
                            form.BeginInvoke((MethodInvoker)form.Close);
                        }
                    };
                    Application.Run(form);
                }
            }
            catch (Exception error) { failure = failure ?? error; }
        });
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromMinutes(3))) throw new TimeoutException("The window did not finish.");
        if (failure != null) throw new Exception("UI step failed", failure);
    }

    // Pumps window messages until the condition holds or the time runs out.
    internal static bool WaitUntil(Func<bool> condition, int milliseconds = 15000)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            // DoEvents lets this thread's timers and posted calls run, such as the message-box
            // closers, while it waits.
            Application.DoEvents();
            Thread.Sleep(25);
        }
        // One last check after the deadline, so a condition that came true during the final sleep
        // still counts.
        return condition();
    }
}
