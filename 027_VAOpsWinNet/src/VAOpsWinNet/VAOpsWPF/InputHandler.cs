/*
 * Handles access keys for one WPF scope element, plus static helpers that read Win32 key state.
 * SetScope subscribes to AccessKeyPressed so that access keys resolve within that scope. Add and
 * Remove keep, per upper-cased key character, a count of AccessText elements that use it.
 * OnAccessKey uses this count to tell AccessKeyManager whether the key is shared. Cleanup
 * unsubscribes the handler and discards the counts, after which Add and Remove do nothing.
 */
using System;using System.Collections.Generic;using System.Reflection;using System.Windows;using System.Windows.Controls;using System.Windows.Input;using VAOpsWinNet;
namespace VAOpsWPF
{
    internal class InputHandler
    {
        private UIElement m_scope;
        private AccessKeyPressedEventHandler m_handler;

        public void SetScope(UIElement scope)
        {
            m_scope = scope;
            // The delegate is created once and reused, so Cleanup can pass the same instance to
            // RemoveAccessKeyPressedHandler.
            if (m_handler == null)
                m_handler = HandleAccessKeyPressed;
            // subscribe to access key event
            AccessKeyManager.AddAccessKeyPressedHandler(m_scope, m_handler);
        }
        public void Add(AccessText aTxt)
        {
            if (aTxt != null && m_dic != null)
            {
                // Keys are upper-cased with the invariant culture, so 'a' and 'A' share one count.
                // OnAccessKey looks keys up the same way.
                char ch = char.ToUpperInvariant(aTxt.AccessKey);
                int cnt;
                if (m_dic.TryGetValue(ch, out cnt))
                {
                    m_dic[ch] = cnt + 1;
                }
                else
                {
                    m_dic[ch] = 1;
                }
            }
        }
        public void Remove(AccessText aTxt)
        {
            if (aTxt != null && m_dic != null)
            {
                char ch = char.ToUpperInvariant(aTxt.AccessKey);
                int cnt;
                // A key never added is ignored. A count that reaches zero is kept as an entry.
                if (m_dic.TryGetValue(ch, out cnt))
                {
                    m_dic[ch] = cnt - 1;
                }
            }
        }
        private void HandleAccessKeyPressed(object sender, AccessKeyPressedEventArgs e)
        {
            // Setting the scope keeps AccessKeyManager from matching access keys outside m_scope.
            e.Scope = m_scope;
        }

        /// <summary>Fake the wpf input system in order for tooltips to appear using the mouse</summary>
        internal static void SetMostRecentInputDevice(InputDevice device)
        {
            // Looks up the property by name at run time and assigns the device only if the lookup
            // succeeds.
            PropertyInfo pInfo = typeof(InputManager).GetProperty("MostRecentInputDevice");
            if (pInfo != null)
                pInfo.SetValue(InputManager.Current, device, null);
        }
        private static KeyStates GetStateOfKey(System.Windows.Forms.Keys key)
        {
            KeyStates states = KeyStates.None;
            // high-order bit contain key state
            short keyState = NativeMethods.GetKeyState((int)key);
            if ((keyState & 0x8000) == 0x8000)
                states |= KeyStates.Down;
            // low-order bit contain toggling
            if ((keyState & 1) == 1)
                states |= KeyStates.Toggled;

            return states;
        }

        /// <summary>Check if any of the specified keys is down</summary>
        public static bool IsAnyOfKeysDown(params System.Windows.Forms.Keys[] keys)
        {
            foreach (var key in keys)
            {
                if (IsKeyDown(key))
                    return true;
            }
            return false;
        }

        /// <summary>Is specified key down</summary>
        public static bool IsKeyDown(System.Windows.Forms.Keys key)
        {
            return (KeyStates.Down == (GetStateOfKey(key) & KeyStates.Down));
        }

        /// <summary>Is specified key toggled</summary>
        public static bool IsKeyToggled(System.Windows.Forms.Keys key)
        {
            return (KeyStates.Toggled == (GetStateOfKey(key) & KeyStates.Toggled));
        }

        [Flags]
        public enum KeyStates
        {
            None = 0,
            Down = 1,
            Toggled = 2
        }

        /// <summary>
        /// Returns true whenever the key is registered in the scope, even if processing moves focus
        /// rather than invoking an element. It uses the scope that SetScope set.
        /// </summary>
        public bool OnAccessKey(char key)
        {
            key = char.ToUpperInvariant(key);
            if (AccessKeyManager.IsKeyRegistered(m_scope, key.ToString()))
            {
                int cnt;
                if (!m_dic.TryGetValue(key, out cnt))
                {
                    cnt = 0;
                }
                // The last argument is true when two or more AccessText elements share the key. A
                // key with no count is treated as 0, meaning not shared.
                AccessKeyManager.ProcessKey(m_scope, key.ToString(), cnt > 1);
                return true;
            }
            return false;
        }
        internal void Cleanup()
        {
            // unsubscribe to access key event
            if (m_scope != null && m_handler != null)
                AccessKeyManager.RemoveAccessKeyPressedHandler(m_scope, m_handler);

            m_scope = null;
            m_handler = null;
            if (m_dic != null)
            {
                m_dic.Clear();
                m_dic = null;
            }
        }
        /// <summary>
        /// Counts AccessText elements per upper-cased access key. Cleanup sets it to null, which
        /// turns Add and Remove into no-ops.
        /// </summary>
        private Dictionary<char, int> m_dic = new Dictionary<char, int>();
    }
}
