/*
 * Captures one keyboard press as the new value of a KeyCode or KeyboardShortcut config entry.
 * Initialize must run first to supply the entry, the two labels and a dictionary of pending
 * changes. StartListening arms Update, which scans for a key-down each frame, writes the result
 * into that dictionary rather than into the entry, and redraws both labels. Escape or
 * CancelListening stops listening without storing anything.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace ModConfigManager
{
    public class KeybindListener : MonoBehaviour
    {
        private bool _listening = false;
        private ConfigEntryBase _entry;
        private TextMeshProUGUI _valueDisplay;
        private TextMeshProUGUI _btnLabel;
        /// <summary>
        /// Dictionary passed in by the caller, mapping entries to unsaved new values; this
        /// component only writes the slot for its own entry.
        /// </summary>
        private Dictionary<ConfigEntryBase, object> _pending;

        public bool IsListening => _listening;

        public void CancelListening()
        {
            _listening = false;
            RefreshDisplay();
        }

        public void Initialize(ConfigEntryBase entry, TextMeshProUGUI valueDisplay, TextMeshProUGUI btnLabel, Dictionary<ConfigEntryBase, object> pending)
        {
            _entry = entry;
            _valueDisplay = valueDisplay;
            _btnLabel = btnLabel;
            _pending = pending;
        }

        public void StartListening()
        {
            // A second call while already armed is ignored, so the prompt text is not written
            // again.
            if (_listening) return;
            _listening = true;
            if (_btnLabel != null) _btnLabel.text = "< PRESS ANY KEY >";
            if (_valueDisplay != null) _valueDisplay.text = "...";
        }

        private void Update()
        {
            if (!_listening) return;

            // 按下 Esc 取消录入
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _listening = false;
                RefreshDisplay();
                return;
            }

            // Enum.GetValues returns values in ascending order, so when several keys go down in
            // the same frame the lowest-valued one is taken.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                // 排除鼠标及手柄按键 (KeyCode.Mouse0 起的值从 323 开始)
                if (k >= KeyCode.Mouse0) continue;

                if (Input.GetKeyDown(k))
                {
                    _listening = false;
                    // Entries of any other type stop listening and redisplay without touching the
                    // pending dictionary.
                    if (_entry.SettingType == typeof(KeyCode))
                    {
                        _pending[_entry] = k;
                    }
                    else if (_entry.SettingType == typeof(KeyboardShortcut))
                    {
                        // 检测是否同时按下了修饰键
                        List<KeyCode> modifiers = new List<KeyCode>();
                        // A modifier on either side is stored as its left-hand key, so
                        // RightShift+F5 becomes F5 with LeftShift.
                        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) modifiers.Add(KeyCode.LeftControl);
                        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) modifiers.Add(KeyCode.LeftShift);
                        if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) modifiers.Add(KeyCode.LeftAlt);

                        // When no modifier is held, the shortcut gets an empty modifier array.
                        _pending[_entry] = new KeyboardShortcut(k, modifiers.Count > 0 ? modifiers.ToArray() : Array.Empty<KeyCode>());
                    }
                    RefreshDisplay();
                    break;
                }
            }
        }

        private void RefreshDisplay()
        {
            // A pending value takes precedence over the saved value, and a null in either place is
            // shown as "None".
            string displayValue = _pending.ContainsKey(_entry) ? _pending[_entry]?.ToString() : _entry.BoxedValue?.ToString();
            if (displayValue == null) displayValue = "None";

            if (_btnLabel != null) _btnLabel.text = displayValue;
            if (_valueDisplay != null) _valueDisplay.text = displayValue;
        }
    }
}
