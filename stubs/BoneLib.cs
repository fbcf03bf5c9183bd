// Stand-in for BoneLib's BoneMenu, the in-game menu: pages hold their sub-pages and entries in order,
// and setting an entry's value calls its callback, as pressing it in the game does.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        // The host sets a fresh root for each game session.
        public static Page Root { get; set; } = new Page("BoneMenu", Color.white);

        public string Name { get; }
        public Color Color { get; }
        public List<Page> Pages { get; } = new List<Page>();
        public List<Element> Elements { get; } = new List<Element>();

        public Page(string name, Color color) { Name = name; Color = color; }

        public Page CreatePage(string name, Color color)
        {
            var page = new Page(name, color);
            Pages.Add(page);
            return page;
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            var e = new BoolElement(name, color, startValue, callback);
            Elements.Add(e);
            return e;
        }

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment,
                                        float minValue, float maxValue, Action<float> callback)
        {
            var e = new FloatElement(name, color, startValue, increment, minValue, maxValue, callback);
            Elements.Add(e);
            return e;
        }
    }

    public abstract class Element
    {
        public string ElementName { get; }
        public Color ElementColor { get; }
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        private bool _value;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            _value = value; _callback = callback;
        }

        public bool Value
        {
            get => _value;
            set { _value = value; _callback?.Invoke(value); }
        }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;
        private float _value;

        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public FloatElement(string name, Color color, float value, float increment, float min, float max,
                            Action<float> callback) : base(name, color)
        {
            _value = value; Increment = increment; MinValue = min; MaxValue = max; _callback = callback;
        }

        // A new value is held within the entry's min and max.
        public float Value
        {
            get => _value;
            set { _value = Math.Clamp(value, MinValue, MaxValue); _callback?.Invoke(_value); }
        }
    }
}
