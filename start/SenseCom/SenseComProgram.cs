// Start of SenseCom: builds what the Software Installation scene holds and runs the Unity stand-in's player.
using UnityEngine;
using UnityEngine.UI;

public static class SenseComProgram
{
    public static void Main()
    {
        BuildScene();
        Player.Run();
    }

    /// <summary>The Software Installation scene, each object named after the field it fills.</summary>
    public static SC_SoftwareInstallation BuildScene()
    {
        new GameObject("sgConnections").AddComponent<SC_ConnectionSetup>();
        var screen = new GameObject("SoftwareInstallation").AddComponent<SC_SoftwareInstallation>();
        Player.Wire<Button>(screen, "backBtn");
        Player.Wire<Text>(screen, "releaseTextElement");
        Player.Wire<Button>(screen, "installBtn");
        Player.Wire<Button>(screen, "specificBtn");
        var overlay = Player.Wire<GameObject>(screen, "installOverLay");
        new GameObject("installOverLayText", overlay).AddComponent<Text>().text = "Installing the update. SenseCom will restart when it is done...";
        var specificGroup = Player.Wire<GameObject>(screen, "specificInstallGroup");
        Player.Wire<Dropdown>(screen, "versionDropDown", specificGroup);
        Player.Wire<Button>(screen, "installSpecificBtn", specificGroup);
        Player.Wire<Button>(screen, "closeSpecificBtn", specificGroup);
        return screen;
    }
}
