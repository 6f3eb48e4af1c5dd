/*
 * Stores a visual theme as a ScriptableObject asset: colors, textures, fonts, prefabs for controls
 * and popup animation, plus descriptive text. Create builds one of two palettes at runtime, and
 * Hex turns six-digit hex strings into colors. PackIds lists the theme ids that HubState.Normalize
 * keeps.
 */
using UnityEngine;

namespace Zalmevel.CentralHub {
[CreateAssetMenu(menuName="ZALMEVEL/Hub Theme")]
public sealed class HubTheme : ScriptableObject {
    public string id = "modern";
    public string displayName = "Modern Trail";
    public Color background;
    public Color panel;
    public Color text;
    public Color muted;
    public Color accent;
    public Color rule;
    public Color buttonText = Color.white;
    public Texture2D panelTexture;
    public Sprite buttonSprite;
    public Font font;
    public bool timber;
    public GameObject panelVisual;
    public GameObject buttonVisual;
    public string description;
    public GameObject animatedButton;
    public GameObject toggleControl;
    public GameObject switchControl;
    public GameObject sliderControl;
    public RuntimeAnimatorController popupController;
    public bool light;
    public string interactionDescription;

    /// <summary>
    /// HubState.Normalize keeps a saved theme only if its id is here; Create's ids "timber" and
    /// "modern" are absent, so they are mapped to "fantasy" and "modern-light".
    /// </summary>
    public static readonly string[] PackIds = { "round-light", "round-dark", "modern-light", "modern-dark", "minimalist", "dark", "classic", "fantasy", "scifi" };

    /// <summary>
    /// The flag selects one of two palettes, id and name; accent and rule colors are the same for
    /// both.
    /// </summary>
    public static HubTheme Create(bool wood) {
        var theme = CreateInstance<HubTheme>();
        theme.id = wood ? "timber" : "modern";
        theme.displayName = wood ? "Timber Lodge" : "Modern Trail";
        theme.timber = wood;
        theme.background = Hex(wood ? "292C22" : "111C1A");
        theme.panel = Hex(wood ? "EEE2C9" : "21332D");
        theme.text = Hex(wood ? "34291F" : "F5EDD9");
        theme.muted = Hex(wood ? "6C5941" : "B6C5B5");
        theme.accent = Hex("812426");
        theme.rule = Hex("B49B66");
        return theme;
    }

    /// <summary>
    /// Takes hex digits without the leading '#', which is added here; a six-digit value gives an
    /// opaque color.
    /// </summary>
    public static Color Hex(string value) {
        ColorUtility.TryParseHtmlString("#" + value, out var color);
        return color;
    }
}
}
