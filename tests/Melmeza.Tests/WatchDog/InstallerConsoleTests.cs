/*
 * Drives the installer's text menu with scripted input and captures its output. It also checks
 * command-line parsing and that the program's entry point gives up outside Windows. In the three
 * choices, totem and monitor share one exclusive group and only totem is installed; menu indexes 1
 * to 3 map to totem, monitor and sportello.
 */
using Melmeza.Shop.WatchDog.Installing;

namespace Melmeza.Tests.WatchDog;

/// <summary>Menu interattivo su input preparato, riga di comando dell'installer e avvio fuori da Windows.</summary>
public class InstallerConsoleTests
{
    private static readonly AppChoice[] Choices =
    [
        new("totem", "Totem", "postazione", Installed: true),
        new("monitor", "Monitor", "postazione", Installed: false),
        new("sportello", "Sportello", null, Installed: false)
    ];

    private static (MenuAction? Action, string Output) RunMenu(string input, bool passwordSet = false, string? secret = null)
    {
        var output = new StringWriter();
        // The menu reads its answers line by line from the reader, and the delegate supplies the
        // password answer. Run returns null when the script ends before a choice is complete, as
        // the "I\n" case below shows.
        var action = new InstallMenu(Choices, new StringReader(input), output, passwordSet, () => secret).Run(@"C:\Melmeza");
        return (action, output.ToString());
    }

    [Fact]
    public void Menu_InstallValidatesTheGroupsAndAsksCodesOfNewApps()
    {
        var (action, output) = RunMenu("I\n1,2\nmonitor, 3\nM1\n\n", secret: "segreta");

        Assert.Contains("Totem (totem) [installata] [gruppo postazione]", output);
        Assert.Contains("si escludono", output);
        var install = Assert.IsType<MenuAction.Install>(action);
        Assert.Equal(["monitor", "sportello"], install.AppIds);
        Assert.Equal("M1", install.Settings.DeviceCodes["monitor"]);
        Assert.False(install.Settings.DeviceCodes.ContainsKey("sportello"));
        Assert.Equal("segreta", install.Settings.ExitPassword);

        // Invio tiene le app installate; "-" toglie la password solo se impostata.
        var keep = Assert.IsType<MenuAction.Install>(RunMenu("I\n\n", passwordSet: true, secret: "-").Action);
        Assert.Equal(["totem"], keep.AppIds);
        Assert.Equal("", keep.Settings.ExitPassword);
        Assert.Null(Assert.IsType<MenuAction.Install>(RunMenu("I\n\n", secret: "").Action).Settings.ExitPassword);
    }

    [Fact]
    public void Menu_ResetUninstallAndExit()
    {
        // X is an invalid choice. R with sportello fails because that app isn't installed. R with
        // 1 resets totem.
        var (reset, output) = RunMenu("X\nR\nsportello\nR\n1\n");
        Assert.Contains("Scelta non valida", output);
        Assert.Contains("App non installata", output);
        Assert.Equal("totem", Assert.IsType<MenuAction.Reset>(reset).AppId);
        // The first confirmation answer "n" declines; the second, "s", accepts.
        Assert.IsType<MenuAction.Uninstall>(RunMenu("D\nn\nD\ns\n").Action);
        Assert.Null(RunMenu("E\n").Action);
        Assert.Null(RunMenu("I\n").Action);
    }

    [Theory]
    [InlineData("--install --bogus", "Argomento non riconosciuto: --bogus")]
    [InlineData("--install --root --apps x", "Valore mancante per --root")]
    [InlineData("--reset totem --cloud https://c", "--reset non si combina")]
    [InlineData("--uninstall --apps totem", "--uninstall non si combina")]
    public void CommandLine_RejectsWrongArguments(string args, string error)
    {
        // Arguments are split on spaces. Parse returns null and writes the error text to message.
        Assert.Null(InstallCommandLine.Parse(args.Split(' '), out var message));
        Assert.StartsWith(error, message);
    }

    [Fact]
    public void CommandLine_ParsesModesAndMainStopsOffWindows()
    {
        // Options are matched ignoring case. The apps list is trimmed and its empty items are
        // dropped.
        var line = InstallCommandLine.Parse(["--INSTALL", "--apps", "totem, ,sportello", "--root", "D:\\M", "--elevated"], out var error);
        Assert.Null(error);
        Assert.Equal(["totem", "sportello"], line!.Apps!);
        Assert.Equal(("D:\\M", true), (line.Root, line.Elevated));
        Assert.False(InstallCommandLine.IsInstallerMode(["--root", "x"]));
        Assert.True(InstallCommandLine.IsInstallerMode(["--uninstall"]));

        var main = typeof(Melmeza.Shop.WatchDog.WatchDogHost).Assembly.EntryPoint!;
        // On Windows the entry point would run the real installer, so it is invoked only
        // elsewhere, where it returns exit code 1.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(1, main.Invoke(null, [new[] { "--install" }]));
    }
}
