/*
 * The first test reads Module1's fields, which runs its static constructor. It checks that all
 * four stages completed and that FreeLock ends the app-domain at-exit list. The second test
 * registers two functions in a new AppDomain and expects unloading to run them newest first.
 */
using System;
using Xunit;

public unsafe class StartupTests
{
    [Fact]
    public void FirstUseRunsEveryStage()
    {
        Assert.True(AppDomain.CurrentDomain.IsDefaultAppDomain());
        Assert.Equal(new[] { b.Progress.State.completed, b.Progress.State.completed, b.Progress.State.completed, b.Progress.State.completed }, new[] { Module1.DefaultDomainProgress, Module1.NativeProgress, Module1.PerProcessProgress, Module1.PerAppDomainProgress });
        Assert.Equal(1, Module1.Initialized);
        Assert.Equal((IntPtr)(delegate*<void>)&Module1.FreeLock, (IntPtr)Module1.__onexitend_app_domain[-1]);
    }
}

public unsafe class ExitTests
{
    /// <summary>
    /// MarshalByRefObject lets the other AppDomain call Add on this instance through a proxy.
    /// </summary>
    public class Log : MarshalByRefObject
    {
        public string Ran = "";

        public void Add(string name)
        {
            Ran += name;
        }
    }

    static void First()
    {
        ((Log)AppDomain.CurrentDomain.GetData("log")).Add("1");
    }

    static void Second()
    {
        ((Log)AppDomain.CurrentDomain.GetData("log")).Add("2");
    }

    static void Register()
    {
        Module1._atexit_m_appdomain(&First);
        Module1._atexit_m_appdomain(&Second);
    }

    [Fact]
    public void UnloadRunsTheListNewestFirstOnce()
    {
        Log log = new Log();
        AppDomain domain = AppDomain.CreateDomain("exit", null, new AppDomainSetup { ApplicationBase = System.IO.Path.GetDirectoryName(typeof(Log).Assembly.Location) });
        domain.SetData("log", log);
        // Register runs inside the new domain, so the list it fills belongs to that domain and
        // runs when it unloads.
        domain.DoCallBack(Register);
        AppDomain.Unload(domain);
        Assert.Equal("21", log.Ran);
    }
}
