/*
 * Declares three enums numbered from zero: seven PropKind members, six SceneToggleOwner members,
 * and four SceneToggleArgs members with None as the default.
 */
using System;

namespace Overtime.Logic;

public enum PropKind
{
    StaticProp,
    AnimatedProp,
    Interactable,
    Tool,
    Objective,
    Monster,
    Spawn,
}

public enum SceneToggleOwner
{
    CurrentDayManager,
    StoreManager,
    EventManager,
    Computer,
    CarTutorialManager,
    FlickeringLights,
}

public enum SceneToggleArgs
{
    None,
    Index,
    Flag,
    IndexAndSpeed,
}
