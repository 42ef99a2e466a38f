/*
 * Discovers every effect type in the loaded assemblies and creates fresh instances by display
 * name. The static constructor runs once, before first use. It keeps each non-interface type
 * assignable to `IEffector`, creates one instance to read its `GetName`, and records the type
 * under that name. `GetEffector` later builds a new instance from the recorded type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public static class EffectorManager
    {
        public static Dictionary<string, Type> Effectors = new Dictionary<string, Type>();
        static EffectorManager()
        {
            Type pluginType = typeof(IEffector);
            IEnumerable<Type> pluginTypes =
                AppDomain.CurrentDomain.GetAssemblies()
                         .SelectMany(s => s.GetTypes())
                         .Where(p => pluginType.IsAssignableFrom(p) && !p.IsInterface);

            foreach (var pt in pluginTypes)
            {
                // Also publishes each type's name to `Solids.LoadingMessage` as progress during
                // loading.
                Solids.LoadingMessage = "loading : " + pt.ToString();
                Debug.WriteLine("loading : " + pt.ToString());
                // A type without a public parameterless constructor, an abstract class, or a name
                // that is already registered throws here. It is logged and left out.
                try
                {
                    var plugin = Activator.CreateInstance(pt) as IEffector;
                    Effectors.Add(plugin.GetName(), pt);
                }catch(Exception e) { Debug.WriteLine(e.Message); }
            }
        }
        public static IEffector GetEffector(string name)
        {
            // Returns a new instance on every call. A name that is not registered throws
            // `KeyNotFoundException`.
            var effector = Activator.CreateInstance(Effectors[name]) as IEffector;
            return effector;
        }
        /// <summary>
        /// One adjustable control of an effect. `CurrentValue` starts at the default.
        /// </summary>
        public class EffectorParam
        {
            public string Name { get; set; }
            public float CurrentValue { get; set; }
            public float DefaultValue { get; set; }
            public Microsoft.Xna.Framework.Color Color { get; set; }
            public EffectorParam(string name, float defaultValue, Microsoft.Xna.Framework.Color color)
            {
                Name = name;
                DefaultValue = defaultValue;
                CurrentValue = defaultValue;
                Color = color;
            }
        }
    }
}
