/*
 * Smelter-specific cursor helpers and mouse hint text. Port picks a smelter's ore switch, or its
 * fuel switch when alternate is set, and returns null unless both switches exist and differ. Label
 * reads ZInput's private key localization map by reflection and falls back to the given text.
 * HoverText passes each localized hint through HoverHintText.RemapUse with the native use-key
 * label and a mouse binding. A smelter with two distinct switches shows both hints combined, with
 * the fuel hint prefixed by Shift.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IsometricView;

internal static class CursorNativeActions
{
    private static readonly AccessTools.FieldRef<Smelter, Switch> Ore = AccessTools.FieldRefAccess<Smelter, Switch>("m_addOreSwitch");
    private static readonly AccessTools.FieldRef<Smelter, Switch> Fuel = AccessTools.FieldRefAccess<Smelter, Switch>("m_addWoodSwitch");
    private static readonly FieldInfo Keys = AccessTools.Field(typeof(ZInput), "s_keyLocalizationMap");
    internal static bool Alternate => ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
    internal static Switch Port(Smelter smelter, bool alternate) { if (!smelter) return null; var ore = Ore(smelter); var fuel = Fuel(smelter); return ore && fuel && ore != fuel ? alternate ? fuel : ore : null; }
    private static string Label(string key, string fallback) => Localization.instance.Localize(Keys.GetValue(null) is System.Collections.Generic.IDictionary<string, string> map && map.TryGetValue(key, out var value) ? value : fallback);

    internal static string HoverText(UnityEngine.GameObject target, Hoverable hover)
    {
        Smelter smelter = target ? target.GetComponentInParent<Smelter>() : null; var ore = smelter ? Ore(smelter) : null; var fuel = smelter ? Fuel(smelter) : null;
        var action = Label("MouseLeft", "LMB"); string native = Localization.instance.Localize("$KEY_Use");
        string One(string text, string binding) => HoverHintText.RemapUse(Localization.instance.Localize(text ?? string.Empty), native, binding);
        return ore && fuel && ore != fuel ? HoverHintText.Combine(One(ore.GetHoverText(), action), One(fuel.GetHoverText(), Label("LeftShift", "Shift") + " + " + action)) : One(hover.GetHoverText(), action);
    }
}
