// Stand-in for Unity's UI modules (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): only the
// members src/ calls. Nothing is drawn; a Text prints its object path and its text when the text changes.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            m_listeners.Add(call);
        }

        public void RemoveAllListeners()
        {
            m_listeners.Clear();
        }

        public void Invoke()
        {
            foreach (UnityAction call in m_listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class StandaloneInputModule : Component
    {
    }

    public class TouchInputModule : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        /// <summary>
        /// Gives the plain Transform, where Unity's gives a RectTransform.
        /// </summary>
        public Transform rectTransform => transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public Material material;
        /// <summary>
        /// Just the material here; Unity's can differ from it when masking or other modifiers
        /// apply.
        /// </summary>
        public Material materialForRendering => material;
    }

    public class Text : Graphic
    {
        private string m_text = "";

        public string text
        {
            get { return m_text; }
            set
            {
                if (value != m_text)
                {
                    m_text = value;
                    Console.WriteLine(transform.path + ": " + value);
                }
            }
        }
    }

    public class Button : Component
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class CanvasScaler : Component
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
    }

    public class GraphicRaycaster : Component
    {
    }
}
