// Stand-in for the Unity Input System (UnityEngine.InputSystem) as the plugin uses it: the current mouse and gamepad
// with their controls, and PlayerInput with its action asset, maps and actions.
namespace UnityEngine.InputSystem;

public class InputControl<TValue> : Il2CppSystem.Object
{
    // Nothing moves or presses a control here.
    public TValue ReadValue() => default;
}

public class Vector2Control : InputControl<Vector2> { }

public class StickControl : Vector2Control { }

public class DpadControl : Vector2Control { }

// A button reads 0 or 1 (a trigger anything between); it counts as pressed from half way.
public class ButtonControl : InputControl<float>
{
    public bool isPressed => ReadValue() >= 0.5f;
}

public class Mouse : Il2CppSystem.Object
{
    // Null while no mouse is attached; a host attaches one by setting it.
    public static Mouse current { get; set; }

    public Vector2Control delta { get; } = new();
}

public class Gamepad : Il2CppSystem.Object
{
    // Null while no gamepad is attached; a host attaches one by setting it.
    public static Gamepad current { get; set; }

    public ButtonControl buttonSouth { get; } = new();
    public ButtonControl buttonNorth { get; } = new();
    public ButtonControl buttonEast { get; } = new();
    public ButtonControl buttonWest { get; } = new();
    public ButtonControl leftShoulder { get; } = new();
    public ButtonControl rightShoulder { get; } = new();
    public ButtonControl startButton { get; } = new();
    public ButtonControl selectButton { get; } = new();
    public ButtonControl leftStickButton { get; } = new();
    public ButtonControl rightStickButton { get; } = new();
    public ButtonControl leftTrigger { get; } = new();
    public ButtonControl rightTrigger { get; } = new();
    public DpadControl dpad { get; } = new();
    public StickControl leftStick { get; } = new();
    public StickControl rightStick { get; } = new();
}

public class InputAction : Il2CppSystem.Object
{
    private bool _pressed;

    public InputAction(string name) : this(name, Guid.NewGuid()) { }

    public InputAction(string name, Guid id)
    {
        this.name = name;
        this.id = id;
    }

    public string name { get; }
    public Guid id { get; }

    public bool IsPressed() => _pressed;

    // Stand-in only: the bound control goes down or up.
    public void Press() => _pressed = true;
    public void Release() => _pressed = false;

    // Found by its name or by its id (with or without braces).
    internal bool Answers(string nameOrId) =>
        string.Equals(name, nameOrId, StringComparison.OrdinalIgnoreCase)
        || Guid.TryParse(nameOrId, out var asked) && asked == id;
}

public class InputActionMap : Il2CppSystem.Object
{
    private readonly List<InputAction> _actions = new();

    public InputActionMap(string name) { this.name = name; }

    public string name { get; }

    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
        _actions.FirstOrDefault(a => a.Answers(actionNameOrId))
        ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'") : null);

    public InputAction AddAction(string name, string id = null)
    {
        var action = id == null ? new InputAction(name) : new InputAction(name, Guid.Parse(id));
        _actions.Add(action);
        return action;
    }
}

public class InputActionAsset : ScriptableObject
{
    private readonly List<InputActionMap> _maps = new();

    public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
        _maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase))
        ?? (throwIfNotFound ? throw new ArgumentException($"No action map '{nameOrId}'") : null);

    // An action is asked for by name, by id, or as "map/action".
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        int slash = actionNameOrId?.IndexOf('/') ?? -1;
        InputAction found = slash > 0
            ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
            : _maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
        if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}'");
        return found;
    }

    public InputActionMap AddActionMap(string name)
    {
        var map = new InputActionMap(name);
        _maps.Add(map);
        return map;
    }
}

public class PlayerInput : MonoBehaviour
{
    private InputActionAsset _actions;

    public InputActionAsset actions
    {
        get => _actions ??= ScriptableObject.CreateInstance<InputActionAsset>();
        set => _actions = value;
    }

    public InputActionMap currentActionMap { get; set; }

    // The control scheme the player is using (e.g. "Gamepad"); a host sets it.
    public string currentControlScheme { get; set; }

    // The game's asset holds every map it switches to, so a map this stand-in's asset lacks is added on the way.
    public void SwitchCurrentActionMap(string mapNameOrId) =>
        currentActionMap = actions.FindActionMap(mapNameOrId) ?? actions.AddActionMap(mapNameOrId);
}
