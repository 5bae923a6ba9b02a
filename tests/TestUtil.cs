using System.Collections.Concurrent;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Reflection access to the programs' private members, one UI thread, and folders the tests make.</summary>
internal static class TestUtil
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private static readonly BlockingCollection<Action> UiQueue = StartUiThread();

    public static object? Call(object target, string name, params object?[] args)
    {
        var type = target as Type ?? target.GetType();
        var method = type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        return method.Invoke(target is Type ? null : target, args);
    }

    public static T Field<T>(object target, string name)
    {
        var type = target as Type ?? target.GetType();
        return (T)type.GetField(name, Any)!.GetValue(target is Type ? null : target)!;
    }

    /// <summary>A page message as the host receives it.</summary>
    public static System.Text.Json.JsonElement Json(object message) =>
        System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(message)).RootElement;

    /// <summary>Hands a page message to an async MainForm handler and waits for it.</summary>
    public static void Post(object form, string method, object message) => ((Task)Call(form, method, Json(message))!).GetAwaiter().GetResult();

    /// <summary>Reads again every 100 ms, for up to 10 s, until done says the value is there.</summary>
    public static T WaitFor<T>(Func<T> read, Func<T, bool> done)
    {
        T value = read();
        for (int i = 0; i < 100 && !done(value); i++) { Thread.Sleep(100); value = read(); }
        return value;
    }

    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DLSSFrameGenEnabler");

    public static string NewDir(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "dfge-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Mono's WinForms serves each window on the thread that made the first one, so every test
    /// that makes a form does it on this one thread.
    /// </summary>
    public static void Ui(Action action, int timeoutMs = 120000)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiQueue.Add(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ex; }
            done.Set();
        });
        Assert.True(done.Wait(timeoutMs), "the UI work did not finish in time");
        if (error != null) throw new Xunit.Sdk.XunitException(error.ToString());
    }

    /// <summary>Runs a form's message loop until body finishes, then closes it.</summary>
    public static void RunForm(Func<Form> create, Func<Form, Task> body) => Ui(() =>
    {
        Exception? error = null;
        var form = create();
        form.Load += async (_, _) =>
        {
            try { await body(form); }
            catch (Exception ex) { error = ex; }
            form.Close();
        };
        Application.Run(form);
        if (error != null) throw error;
    });

    private static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }
}
