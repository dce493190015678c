/*
 * Toggles a free-flying camera with F10 once the game has started on a running network. The first
 * time free mode is switched on, the main camera object is cloned. Switching on disables the
 * player's canvas and controllers, activates the clone at the main camera's position and
 * deactivates the old camera; switching off reverses these steps. While the clone is the main
 * camera, mouse input turns it and the movement axes fly it.
 */
using UnityEngine;

namespace Valrara.Multiplayer.Player
{
    public class ValraraFreeCamera : MonoBehaviour
    {
        #region Update Replace

        /// <summary>
        /// The camera that was main when free mode began. Switching off relies on it having been
        /// set.
        /// </summary>
        public static Camera m_oldCamera { get; private set; } = null;
        public static Camera m_newFreeCamera { get; private set; } = null;
        /// <summary>
        /// Static toggle state, flipped on each F10 press.
        /// </summary>
        public static bool m_doFreeCamera { get; private set; }

        /// <summary>
        /// Accumulated yaw and pitch in degrees. The free camera's rotation is rebuilt from these
        /// each frame, not from its starting rotation.
        /// </summary>
        private float rotationX = 0.0f;
        private float rotationY = 0.0f;

        private void Update()
        {
            if (!ValraraBasePlayerManagment.m_gameStarted)
            {
                return;
            }

            if ((!Network.isClient && !Network.isServer))
            {
                return;
            }

            if (ValraraInitializedPlayer.r_initializedPlayer == null)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.F10))
            {
                m_doFreeCamera = !m_doFreeCamera;

                if (m_doFreeCamera)
                {
                    // The free camera is cloned once from the main camera and reused on later
                    // toggles.
                    if (m_newFreeCamera == null) // У нас еще не создан будущий свободный режим.
                    {
                        m_newFreeCamera = Instantiate(Camera.main.gameObject,
                                                      Camera.main.transform.position,
                                                      Camera.main.transform.rotation).GetComponent<Camera>();
                    }

                    // Input and UI are turned off before the camera swap, so the player no longer
                    // moves while the camera is flying.
                    SetActiveController(false); // Function.

                    m_oldCamera = Camera.main;
                    m_newFreeCamera.gameObject.SetActive(true); // Нужно заранее его включить.

                    // A reused clone is moved back to where the main camera is now.
                    m_newFreeCamera.gameObject.transform.position = Camera.main.transform.position;
                    Camera.SetupCurrent(m_newFreeCamera);

                    // With the old camera inactive, Camera.main resolves to the clone, which the
                    // movement check below depends on.
                    m_oldCamera.gameObject.SetActive(false);
                }
                else
                {
                    m_oldCamera.gameObject.SetActive(true); // Нужно заранее его включить.
                    Camera.SetupCurrent(m_oldCamera);
                    m_newFreeCamera.gameObject.SetActive(false);

                    SetActiveController(true); // Function.
                }
            }

            if (m_doFreeCamera)
            {
                if (m_newFreeCamera != null)
                {
                    // Moves only while the free camera is the main camera.
                    if (Camera.main.transform == m_newFreeCamera.transform)
                    {
                        float turnSpeed = 90.0f;
                        float verticalSpeed = 4f;
                        float speed = 10.0f;
                        float slowSpeed = 0.25f;
                        float fastSpeed = 3f;

                        rotationX += Input.GetAxis("Mouse X") * turnSpeed * Time.deltaTime;
                        rotationY += Input.GetAxis("Mouse Y") * turnSpeed * Time.deltaTime;
                        // Pitch is clamped to straight up or straight down, while yaw is
                        // unbounded.
                        rotationY = Mathf.Clamp(rotationY, -90, 90);

                        // Yaw about world up is applied first, then pitch about the local left
                        // axis.
                        m_newFreeCamera.transform.localRotation = Quaternion.AngleAxis(rotationX, Vector3.up);
                        m_newFreeCamera.transform.localRotation *= Quaternion.AngleAxis(rotationY, Vector3.left);

                        // Base speed is 10 units per second. Shift multiplies it by 3 to give 30,
                        // Control by 0.25 to give 2.5, and Shift wins when both are held.
                        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                        {
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.forward * (speed * fastSpeed) * Input.GetAxis("Vertical") * Time.deltaTime;
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.right * (speed * fastSpeed) * Input.GetAxis("Horizontal") * Time.deltaTime;
                        }
                        else if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                        {
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.forward * (speed * slowSpeed) * Input.GetAxis("Vertical") * Time.deltaTime;
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.right * (speed * slowSpeed) * Input.GetAxis("Horizontal") * Time.deltaTime;
                        }
                        else
                        {
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.forward * speed * Input.GetAxis("Vertical") * Time.deltaTime;
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.right * speed * Input.GetAxis("Horizontal") * Time.deltaTime;
                        }

                        if (Input.GetKey(KeyCode.Q))
                        {
                            // Q and E move the free camera up and down.
                            m_newFreeCamera.transform.position += m_newFreeCamera.transform.up * verticalSpeed * Time.deltaTime;
                        }
                        if (Input.GetKey(KeyCode.E))
                        {
                            m_newFreeCamera.transform.position -= m_newFreeCamera.transform.up * verticalSpeed * Time.deltaTime;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Turns the first found Canvas, PersonController, Player, MouseLook and
        /// CharacterController on or off together.
        /// </summary>
        private static void SetActiveController(bool value)
        {
            FindObjectOfType<Canvas>().enabled = value;
            FindObjectOfType<PersonController>().enabled = value;
            FindObjectOfType<global::Player>().enabled = value;
            FindObjectOfType<MouseLook>().enabled = value;
            FindObjectOfType<CharacterController>().enabled = value;
        }

        private void OnGUI()
        {
        }

        #endregion

    }
}
