// Stand-in for the game's player, managers, menus and helpers.
using System;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static float UseDistance = 2.5f;
    private static Player s_local;

    private void Awake() { s_local = this; }

    // Whether the local player stands within distance of a point.
    public static bool IsWithingDistance(Vector3 position, float distance)
    {
        return s_local != null && Vector3.Distance(s_local.transform.position, position) <= distance;
    }
}

public class PersonController : MonoBehaviour
{
    public bool moving, inWater, sprinting;
    public float walkSpeed = 3f, sprintSpeed = 6f, waterLevel = 0f;

    private void Update()
    {
        Vector3 input = new Vector3(Input.GetAxis("Horizontal"), 0, Input.GetAxis("Vertical"));
        moving = input.magnitude > 0.1f;
        sprinting = moving && Input.GetKey(KeyCode.LeftShift);
        if (moving) transform.position += (transform.right * input.x + transform.forward * input.z) * (sprinting ? sprintSpeed : walkSpeed) * Time.deltaTime;
        inWater = transform.position.y < waterLevel;
    }
}

public class PlayerStats : MonoBehaviour
{
    public float maxValue = 100f;
    public float health, hunger, thirst;

    // Full health, food and water.
    public void Start() { health = hunger = thirst = maxValue; }
}

public class MouseLook : MonoBehaviour
{
    public float sensitivity = 5f;

    private void Update()
    {
        float turn = Input.GetAxis("Mouse X");
        if (turn != 0) transform.Rotate(new Vector3(0, turn * sensitivity, 0));
    }
}

public class AzureSky_Controller : MonoBehaviour
{
    public float TIME_of_DAY = 12f;
    public float dayCycleInMinutes = 20f;

    private void Update()
    {
        TIME_of_DAY += Time.deltaTime * 24f / (dayCycleInMinutes * 60f);
        if (TIME_of_DAY >= 24f) TIME_of_DAY -= 24f;
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager singleton;
    public static string CurrentGameFileName = string.Empty;
    public static bool IsInNewGame;
    public static bool IsInMenu;

    public AzureSky_Controller skyController;
    public Player player;
    public Transform globalRaftParent;

    private void Awake() { singleton = this; }
}

public class StartMenuScreen : MonoBehaviour
{
    public GameObject standardLayout;
}

public class SingletonGeneric<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Singleton { get; private set; }

    protected virtual void Awake() { Singleton = this as T; }
}

// No sound can play here.
public class SoundManager : SingletonGeneric<SoundManager>
{
    public void PlaySound(string soundName, float volume = 1f, float pitch = 1f)
    {
    }

    public void PlaySoundCopy(string soundName, Vector3 position, bool randomPitch, float minPitch, float maxPitch)
    {
        PlaySound(soundName, 1f, randomPitch ? UnityEngine.Random.Range(minPitch, maxPitch) : 1f);
    }
}

public class CanvasHelper : MonoBehaviour
{
    public delegate void OnMenuClose();

    public static CanvasHelper singleton;
    public string displayText = string.Empty;
    public bool displayTextVisible;
    private OnMenuClose m_onMenuClose;

    private void Awake() { singleton = this; }

    public void SubscribeToMenuClose(OnMenuClose callback) { m_onMenuClose += callback; }

    public void OpenMenus()
    {
        GameManager.IsInMenu = true;
        Helper.SetCursorVisibleAndLockState(true, CursorLockMode.None);
    }

    public void CloseMenus()
    {
        GameManager.IsInMenu = false;
        Helper.SetCursorVisibleAndLockState(false, CursorLockMode.Locked);
        if (m_onMenuClose == null) return;
        foreach (OnMenuClose callback in m_onMenuClose.GetInvocationList())
        {
            try { callback(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    public void SetDisplayText(string text, bool visible)
    {
        displayText = text;
        displayTextVisible = visible;
    }

    public void SetDisplayText(bool visible) { displayTextVisible = visible; }
}

public static class Helper
{
    public static void SetCursorVisibleAndLockState(bool visible, CursorLockMode lockState)
    {
        Cursor.visible = visible;
        Cursor.lockState = lockState;
    }
}
