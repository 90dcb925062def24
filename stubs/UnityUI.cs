// Stand-in for Unity's events (UnityEngine.Events), its UI (UnityEngine.UI) and TextMeshPro (TMPro):
// plain data holders, with UnityEvent's listeners and TextMeshPro's text measure doing real work.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    /// <summary>Persistent listeners are the ones the editor sets up: a target and a method name.</summary>
    public abstract class UnityEventBase
    {
        private sealed class PersistentCall
        {
            public Object Target;
            public string Method;
            public UnityEventCallState State = UnityEventCallState.RuntimeOnly;
        }

        private readonly List<PersistentCall> _persistent = new List<PersistentCall>();

        /// <summary>The stand-in's own: what the editor does when a listener is wired up.</summary>
        public void AddPersistentListener(Object target, string methodName) =>
            _persistent.Add(new PersistentCall { Target = target, Method = methodName });

        public int GetPersistentEventCount() => _persistent.Count;
        public Object GetPersistentTarget(int index) => _persistent[index].Target;
        public string GetPersistentMethodName(int index) => _persistent[index].Method;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => _persistent[index].State = state;

        /// <summary>A copy for an instantiated hierarchy: persistent listeners only, targets remapped.</summary>
        internal UnityEventBase CopyFor(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            foreach (PersistentCall c in _persistent)
                copy._persistent.Add(new PersistentCall
                {
                    Target = c.Target != null && map.TryGetValue(c.Target, out Object t) ? t : c.Target,
                    Method = c.Method,
                    State = c.State
                });
            return copy;
        }

        protected void InvokePersistent()
        {
            foreach (PersistentCall c in _persistent.ToList())
                if (c.State != UnityEventCallState.Off && c.Target != null) Engine.Call(c.Target, c.Method);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);

        public void Invoke()
        {
            InvokePersistent();
            foreach (UnityAction call in _calls.ToList()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft = 257, BottomLeft = 1025 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    /// <summary>Holds text and style; measures the text without its rich-text tags.</summary>
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public float lineSpacing;
        public float characterSpacing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;

        private string[] Lines() => Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n');

        /// <summary>Half the font size a character, for the longest line.</summary>
        public float preferredWidth => Lines().Max(l => l.Length) * fontSize * 0.5f;

        /// <summary>1.2 font sizes a line, with lineSpacing in hundredths of the font size between lines.</summary>
        public float preferredHeight
        {
            get
            {
                int lines = Lines().Length;
                return lines * fontSize * 1.2f + (lines - 1) * lineSpacing * 0.01f * fontSize;
            }
        }

        /// <summary>No renderer: nothing to draw.</summary>
        public void ForceMeshUpdate() { }
    }
}
