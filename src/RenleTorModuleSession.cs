/*
 * Session type the module declares; it holds no fields.
 */
using Microsoft.Xna.Framework;
using Celeste;

namespace Celeste.Mod.RenleTor;

public class RenleTorModuleSession : EverestModuleSession {
    public RenleTorModuleSession() {
    }
}
