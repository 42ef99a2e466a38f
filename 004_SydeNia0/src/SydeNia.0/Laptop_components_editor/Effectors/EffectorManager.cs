/*
 * Builds a registry of effectors by reflection the first time the class is used. It scans every
 * assembly loaded at that moment for non-interface types that implement IEffector. It creates each
 * one once to read its GetName and maps that name to the type. GetEffector then creates a new,
 * independent instance on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public static class EffectorManager
    {
        static EffectorManager()
        {
            Effectors = new Dictionary<string, Type>();
            var sType = typeof(IEffector);
            var effects = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(s => s.GetTypes())
                .Where(p => sType.IsAssignableFrom(p) && !p.IsInterface);

            // A type that cannot be created, or whose name is already registered, throws inside
            // the try; the error is logged and the type is skipped.
            foreach (var effect in effects)
            {
                Debug.WriteLine("loading : " + effect.ToString());
                try
                {
                    IEffector effector = Activator.CreateInstance(effect) as IEffector;
                    Effectors.Add(effector.GetName(), effect);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }
            }
        }

        public static IEffector GetEffector(string name)
        {
            // The key is the effector's display name, such as "Amplifier" for Volume, not the
            // class name. An unknown name throws KeyNotFoundException.
            IEffector effector = Activator.CreateInstance(Effectors[name]) as IEffector;
            return effector;
        }

        public static Dictionary<string, Type> Effectors;

        public class EffectorParam
        {
            public string Name { get; set; }
            public float CurrentValue { get; set; }
            public float DefaultValue { get; set; }
            public Color Color { get; set; }

            public EffectorParam(string name, float defaultValue, Color color)
            {
                Name = name;
                DefaultValue = defaultValue;
                CurrentValue = defaultValue;
                Color = color;
            }
        }
    }
}
