// Stand-in for Unity's UI and TextMeshPro, with only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }

        public Mode mode;
        public Selectable? selectOnDown;
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = new(1, 1, 1);
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public Graphic? targetGraphic { get; set; }

        internal override void Cloned(Func<Object?, Object?> map)
        {
            navigation = navigation with { selectOnDown = (Selectable?)map(navigation.selectOnDown) };
            targetGraphic = (Graphic?)map(targetGraphic);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        internal override void Cloned(Func<Object?, Object?> map)
        {
            base.Cloned(map);
            onClick = onClick.CopyTo(new ButtonClickedEvent());
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public TMP_FontAsset? font;
        public float fontSize = 36;
        public TextAlignmentOptions alignment;
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData(string text)
        {
            public string text = text;
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int current;

        public List<OptionData> options { get; private set; } = [];
        public DropdownEvent onValueChanged { get; set; } = new();

        // A new value notifies onValueChanged, as a player's choice does.
        public int value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);
        public void ClearOptions()
        {
            options = [];
            current = 0;
        }

        public void AddOptions(List<string> texts) => options.AddRange(texts.Select(t => new OptionData(t)));

        /// <summary>
        /// Only the stored index changes; no caption is redrawn, where TMP_Dropdown also refreshes
        /// the option it shows.
        /// </summary>
        private void Set(int input, bool notify)
        {
            input = Math.Max(0, Math.Min(input, options.Count - 1));
            if (input == current) return;
            current = input;
            if (notify) onValueChanged.Invoke(current);
        }

        internal override void Cloned(Func<Object?, Object?> map)
        {
            base.Cloned(map);
            options = options.Select(o => new OptionData(o.text)).ToList();
            onValueChanged = onValueChanged.CopyTo(new DropdownEvent());
        }
    }
}
