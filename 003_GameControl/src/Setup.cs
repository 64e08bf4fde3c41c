// Written by issue 8, "Setup: install, upgrade and uninstall".
sealed class Setup(bool updateUi) : Form
{
    internal static void InstallJson(string json) => throw new NotImplementedException();
    internal static void Install(string path) => throw new NotImplementedException();
    internal static void UpgradeExisting(bool automatic) => throw new NotImplementedException();
    internal static void Uninstall() => throw new NotImplementedException();
}
