using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms and the shared temp folders are driven one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace TORMETRO.Tests;

internal static class Helpers
{
    private static readonly BlockingCollection<Action> FormsWork = new();

    static Helpers() => new Thread(() =>
    {
        foreach (Action work in FormsWork.GetConsumingEnumerable()) work();
    }) { IsBackground = true }.Start();

    /// <summary>
    /// Runs a test that makes forms on the one thread that makes them all: Mono posts each form's
    /// awaited work to the thread that made the first control, and xunit may change threads.
    /// </summary>
    public static void OnFormsThread(Action test)
    {
        Exception? error = null;
        using ManualResetEventSlim done = new();
        FormsWork.Add(() =>
        {
            try { test(); }
            catch (Exception e) { error = e; }
            done.Set();
        });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "tormetro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Runs the form's queued work until done holds, as the program's message loop would.
    /// </summary>
    public static void PumpUntil(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
