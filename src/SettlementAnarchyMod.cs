using Mafi;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Simulation;

namespace COISkylines
{
    /// <summary>
    /// The class the game creates and starts: it applies the mod's patches and key, hands the game's
    /// services on and runs the settlement network until the game is left.
    /// </summary>
    public sealed class SettlementAnarchyMod : IMod
    {
        private SettlementNetworkController m_controller;

        public string Name => ModConstants.ModId;

        public string Version => "1.0.0";

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
        {
            LinkedCitiesKeybinds.Apply();
            SettlementRemovalPatches.Apply();

            SettlementsManager settlementsManager = resolver.Resolve<SettlementsManager>();
            DetachedTownServiceRegistration.Initialize(settlementsManager);
            DetachedDecorationInfluence.Initialize(settlementsManager);
            m_controller = new SettlementNetworkController(
                settlementsManager,
                resolver.Resolve<IEntitiesManager>(),
                resolver.Resolve<ICalendar>(),
                resolver.Resolve<ISimLoopEvents>());
            m_controller.Start(gameWasLoaded);
        }

        public void Dispose()
        {
            if (m_controller != null)
            {
                m_controller.Dispose();
                m_controller = null;
            }

            SettlementRemovalPatches.Remove();
        }
    }
}
