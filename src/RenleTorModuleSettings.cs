/*
 * Settings type the module declares; it holds no options.
 */
using Microsoft.Xna.Framework;
using Celeste;

namespace Celeste.Mod.RenleTor;

public class RenleTorModuleSettings : EverestModuleSettings {
    public RenleTorModuleSettings() {
    }
}
