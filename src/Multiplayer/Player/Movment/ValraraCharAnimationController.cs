/*
 * Each frame copies the assigned ViewData's movement state into the Animator. "move" is true
 * unless the state is IDLE, and "vely" is 1 for FORWARD, -1 for BACKWARD and 0 for any other
 * sub-state. Nothing happens until m_myViewData is set from outside, because Awake fills only the
 * Animator.
 */
using UnityEngine;

namespace Valrara.Multiplayer.Player.Movment
{
    /// <summary>
    /// Sets the player model's animator parameters from its view's movement state each frame.
    /// </summary>
    public class ValraraCharAnimationController : MonoBehaviour
    {
        public ValraraMovment.ViewData m_myViewData;
        public Animator m_animator;

        private void Awake()
        {
            m_animator = GetComponent<Animator>();
            return;
        }

        private void Update()
        {
            if (m_myViewData == null || m_animator == null)
            {
                return;
            }
            ValraraMovment.ViewData.MovmentState _state = m_myViewData.m_movmentState;
            m_animator.SetBool("move", _state != ValraraMovment.ViewData.MovmentState.IDLE);
            float _velY = 0f;
            if (m_myViewData.m_movmentSubState01 == ValraraMovment.ViewData.MovmentSubState.FORWARD)
            {
                _velY = 1f;
            }
            else if (m_myViewData.m_movmentSubState01 == ValraraMovment.ViewData.MovmentSubState.BACKWARD)
            {
                _velY = -1f;
            }
            m_animator.SetFloat("vely", _velY);
            return;
        }
    }
}
