// Stand-in for the host game's core types (Mafi.Core and below it, but the settlements): only what the
// mod calls and what the stand-in game needs to run it.
using System;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Localization;

namespace Mafi.Core {
    public static class Tr {
        public static readonly LocStr RemovalError__NotContiguous = new LocStr(
            "RemovalError__NotContiguous", "City Blocks left behind must stay connected.");
        public static readonly LocStr RemovalError__HousingHasModuleAttached = new LocStr(
            "RemovalError__HousingHasModuleAttached", "Remove the modules attached to this City Block first.");
        public static readonly LocStr AddError__NoFreeSlot = new LocStr(
            "AddError__NoFreeSlot", "Town services go in a free slot beside a City Block.");
    }
}

namespace Mafi.Core.Mods {
    /// <summary>
    /// The class of a mod that the game creates and starts; leaving the game disposes it.
    /// </summary>
    public interface IMod : IDisposable {
        string Name { get; }
        string Version { get; }
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
    }
}

namespace Mafi.Core.Simulation {
    public interface ISimLoopEvents {
        IEvent UpdateAfterCmdProc { get; }
    }

    public interface ICalendar {
        IEvent NewMonth { get; }
    }
}

namespace Mafi.Core.Products {
    public sealed record ProductProto(string Id);
}

namespace Mafi.Core.Entities {
    public readonly record struct EntityId(int Value);

    public enum EntityRemoveReason { Remove }

    public interface IEntityProto { }

    /// <summary>
    /// A prototype builds entities of one type and may be upgraded to another prototype.
    /// </summary>
    public record EntityProto(string Id, Type EntityType) : IEntityProto {
        public EntityProto Upgrade { get; init; }
    }

    public interface IEntity {
        EntityId Id { get; }
        bool IsDestroyed { get; }
    }

    public interface IUpgradableEntity : IEntity { }

    public interface IEntitiesManager {
        IEvent<IStaticEntity> StaticEntityAdded { get; }
        IEvent<IStaticEntity> StaticEntityRemoved { get; }
        IEvent<IUpgradableEntity, IEntityProto> OnUpgradeJustPerformed { get; }
    }
}

namespace Mafi.Core.Entities.Static {
    public interface IStaticEntity : IEntity {
        EntityProto Prototype { get; }
        Tile2i Position { get; }
    }

    public class StaticEntity : IStaticEntity, IUpgradableEntity {
        public EntityId Id { get; internal set; }
        public bool IsDestroyed { get; internal set; }
        public EntityProto Prototype { get; internal set; }
        public Tile2i Position { get; internal set; }
    }
}

namespace Mafi.Core.Entities.Static.Layout {
    public readonly record struct LayoutEntityAddRequest(IEntityProto Proto, Tile2i Position);
}

namespace Mafi.Core.Entities.Validators {
    public readonly record struct EntityValidationResult(bool IsSuccess, LocStrFormatted ErrorMessage) {
        public static readonly EntityValidationResult Success = new EntityValidationResult(true, default);

        public static EntityValidationResult CreateError(LocStrFormatted message, string details) {
            return new EntityValidationResult(false, message);
        }
    }
}
