// Stand-in for small Valheim UI and area components (UIInputHandler, UIGamePad, EffectArea): the pointer callbacks, gamepad hints and typed areas the plug-ins touch.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Pointer callbacks on a UI element; a caller (a test) clicks it through the Click methods.</summary>
public partial class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;

    public void LeftClick()
    {
        m_onLeftDown?.Invoke(this);
        m_onLeftClick?.Invoke(this);
    }

    public void RightClick()
    {
        m_onRightDown?.Invoke(this);
        m_onRightClick?.Invoke(this);
    }
}

/// <summary>The gamepad button hint shown beside a control.</summary>
public partial class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
    public GameObject m_hint;
}

/// <summary>An area with a kind (player base, heat, ...) and a radius around its object.</summary>
public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    static readonly List<EffectArea> m_allAreas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 10f;

    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in m_allAreas)
            if (area && area.isActiveAndEnabled && (area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) < area.m_radius + radius)
                return area;
        return null;
    }
}
