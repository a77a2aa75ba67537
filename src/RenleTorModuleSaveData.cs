/*
 * Save data type the module declares; it holds no fields.
 */
using Microsoft.Xna.Framework;
using Celeste;

namespace Celeste.Mod.RenleTor;

public class RenleTorModuleSaveData : EverestModuleSaveData {
    public RenleTorModuleSaveData() {
    }
}
