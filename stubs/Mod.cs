// Stand-in for the game's mod loader (Celeste.Mod), not the loader itself: the module base types and the
// loading of one mod folder, worked out from what the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod {
    public class EverestModuleSettings {
    }

    public class EverestModuleSession {
    }

    public class EverestModuleSaveData {
    }

    public abstract class EverestModule {
        public EverestModuleSettings _Settings { get; set; }
        public EverestModuleSession _Session { get; set; }
        public EverestModuleSaveData _SaveData { get; set; }
        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;
        public abstract void Load();
        public abstract void Unload();
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger {
        public static Dictionary<string, LogLevel> Levels = new();

        /// <summary>
        /// Only records the level per tag; no stub method logs, unlike Everest's Logger, which
        /// filters its output by these levels.
        /// </summary>
        public static void SetLogLevel(string tag, LogLevel level) => Levels[tag] = level;
    }

    public static class Everest {
        private static readonly Dictionary<string, ConstructorInfo> entityConstructors = new();

        /// <summary>
        /// Loads the mod folder's everest.yaml and DLL, makes its module with its settings, session and save
        /// data, calls Load() and maps each [CustomEntity] id to its (EntityData, Vector2) constructor.
        /// </summary>
        public static EverestModule LoadMod(string folder) {
            Dictionary<string, object> metadata = new Deserializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(folder, "everest.yaml")))[0];
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(Path.Combine(folder, (string) metadata["DLL"])));
            GFX.ModFolder = folder;
            EverestModule module = (EverestModule) Activator.CreateInstance(assembly.GetTypes().First(t => t.IsSubclassOf(typeof(EverestModule))));
            module._Settings = (EverestModuleSettings) Activator.CreateInstance(module.SettingsType);
            module._Session = (EverestModuleSession) Activator.CreateInstance(module.SessionType);
            module._SaveData = (EverestModuleSaveData) Activator.CreateInstance(module.SaveDataType);
            module.Load();
            foreach (Type type in assembly.GetTypes()) {
                foreach (string id in type.GetCustomAttributes<CustomEntityAttribute>().SelectMany(a => a.IDs)) {
                    // Only a constructor taking (EntityData, Vector2) is looked up; Everest also
                    // accepts other constructor shapes and an "id = method" form that names a
                    // static generator.
                    entityConstructors[id] = type.GetConstructor([typeof(EntityData), typeof(Vector2)]);
                }
            }
            Engine.Report($"loaded {metadata["Name"]} {metadata["Version"]}: module {module.GetType().Name}, made "
                + $"{module._Settings.GetType().Name}, {module._Session.GetType().Name}, {module._SaveData.GetType().Name}");
            return module;
        }

        public static Entity CreateEntity(EntityData data, Vector2 offset) =>
            entityConstructors.TryGetValue(data.Name, out ConstructorInfo constructor)
                ? (Entity) constructor.Invoke([data, offset])
                : throw new KeyNotFoundException($"no entity with the id {data.Name}");
    }
}

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute(params string[] ids) : Attribute {
        public string[] IDs = ids;
    }
}

namespace Celeste.Mod.Helpers {
    internal static class Namespace {
    }
}
