/*
 * Registers the mod with Everest by declaring its settings, session and save data types, and
 * exposes static accessors that cast the base-class instances to those types. The constructor
 * stores Instance, which the accessors depend on, and sets this module's log level to Info; Load
 * and Unload do nothing.
 */
using System;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.RenleTor;

namespace Celeste.Mod.RenleTor;

public class RenleTorModule : EverestModule {
    public static RenleTorModule Instance { get; private set; }

    public override Type SettingsType => typeof(RenleTorModuleSettings);
    public static RenleTorModuleSettings Settings => (RenleTorModuleSettings) RenleTorModule.Instance._Settings;

    public override Type SessionType => typeof(RenleTorModuleSession);
    public static RenleTorModuleSession Session => (RenleTorModuleSession) RenleTorModule.Instance._Session;

    public override Type SaveDataType => typeof(RenleTorModuleSaveData);
    public static RenleTorModuleSaveData SaveData => (RenleTorModuleSaveData) RenleTorModule.Instance._SaveData;

    public RenleTorModule() {
        Instance = this;
        // info logging to reduce spam in log files
        Logger.SetLogLevel(nameof(RenleTorModule), LogLevel.Info);
    }

    public override void Load() {
    }

    public override void Unload() {
    }
}
