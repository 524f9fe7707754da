// Stand-in for Kerbal Space Program (assembly Assembly-CSharp): cameras, the editor's launch button,
// dialogs, screen messages and time warp. A plain stand-in of the host program: nothing is drawn, a
// spawned dialog stays readable and its buttons pressable by the caller.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    public float camPitch;
    public float maxPitch = 1.5f;
    public float maxDistance = 150000f;
    public float Distance { get; private set; } = 30f;

    void Awake()
    {
        fetch = this;
        var cam = new GameObject("Camera 01");
        cam.transform.SetParent(transform, false);
        mainCamera = cam.AddComponent<Camera>();
    }

    public void SetDistanceImmediate(float distance) => Distance = distance;
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, IVA }
    public static CameraManager Instance;
    public CameraMode currentCameraMode = CameraMode.Flight;
    void Awake() => Instance = this;
}

public static class EditorDriver
{
    public static string SelectedLaunchSiteName;
}

// The editor: its launch button carries the editor's own launch handler.
public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public Button launchBtn;
    public string launchSiteName;

    void Awake()
    {
        fetch = this;
        var b = new GameObject("ButtonLaunch");
        b.transform.SetParent(transform, false);
        launchBtn = b.AddComponent<Button>();
    }

    void Start() => launchBtn.onClick.AddListener(launchVessel);

    /// <summary>
    /// Launching only logs the launch site name here: no vessel is built and no scene changes,
    /// unlike KSP, where this handler starts the launch into flight.
    /// </summary>
    public void launchVessel() =>
        Debug.Log("[EditorLogic] launching from " + (string.IsNullOrEmpty(launchSiteName) ? EditorDriver.SelectedLaunchSiteName : launchSiteName));
}

public class DialogGUIBase { }

public class DialogGUIButton : DialogGUIBase
{
    public readonly string OptionText;
    public readonly Callback onSelected;
    public readonly bool DismissOnSelect;
    public DialogGUIButton(string optionText, Callback onSelected, bool dismissOnSelect)
    {
        OptionText = optionText;
        this.onSelected = onSelected;
        DismissOnSelect = dismissOnSelect;
    }
}

public class MultiOptionDialog
{
    public readonly string name, message, title;
    public readonly DialogGUIBase[] Options;
    public MultiOptionDialog(string name, string msg, string title, UISkinDef skin, params DialogGUIBase[] options)
        : this(name, msg, title, skin, 300f, options) { }
    public MultiOptionDialog(string name, string msg, string title, UISkinDef skin, float width, params DialogGUIBase[] options)
    {
        this.name = name;
        message = msg;
        this.title = title;
        Options = options;
    }
}

public class PopupDialog
{
    // Host side: the dialogs on screen, oldest first.
    public static readonly List<PopupDialog> open = new List<PopupDialog>();
    public MultiOptionDialog dialogToDisplay;

    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog,
        bool persistAcrossScenes, UISkinDef skin, bool isModal, string titleExtra)
    {
        // Anchors, skin, modality and the title text are ignored and nothing is drawn, whereas KSP
        // builds an on-screen window from them.
        var p = new PopupDialog { dialogToDisplay = dialog };
        open.Add(p);
        return p;
    }

    // Host side: the player presses the button with this text.
    public void Press(string optionText)
    {
        DialogGUIButton b = dialogToDisplay.Options.OfType<DialogGUIButton>().First(o => o.OptionText == optionText);
        if (b.DismissOnSelect) open.Remove(this);
        b.onSelected?.Invoke();
    }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style) =>
        Debug.Log("[ScreenMessages] " + message);
}

public class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static readonly TimeWarp fetch = new TimeWarp();
    public readonly float[] warpRates = { 1f, 5f, 10f, 50f, 100f, 1000f, 10000f, 100000f };
    public static int CurrentRateIndex { get; private set; }
    public static Modes WarpMode = Modes.HIGH;
    /// <summary>
    /// Only the index is stored, with no range check and no change to the speed of time, whereas
    /// KSP's SetRate switches time warp.
    /// </summary>
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage) => CurrentRateIndex = rateIndex;
}
