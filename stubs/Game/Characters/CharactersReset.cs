// Stand-in for the game (not the real game): clears the statics of the character, item and UI
// stand-ins when the stand-in host resets the scene.
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class CharactersReset
{
    [ModuleInitializer]
    internal static void Hook()
    {
        StandInHost.Resetting += Clear;
    }

    private static void Clear()
    {
        Player.m_localPlayer = null;
        Character.GetAllCharacters().Clear();
        BaseAI.BaseAIInstances.Clear();
        ItemDrop.Instances.Clear();
        ObjectDB.instance = null;
        InventoryGui.instance = null;
        Hud.instance = null;
        MessageHud.instance = null;
        Minimap.instance = null;
        Chat.instance = null;
        Game.instance = null;
        Game.m_durabilityRate = 1f;
        Game.m_worldLevel = 0;
        Localization.instance.Clear();
        ZInput.ReleaseAll();
    }
}
