// Stand-in for the host game's base types (Mafi, Mafi.Collections, Mafi.Localization): only what the
// mod calls and what the stand-in game needs to run it.
using System;
using System.Collections.Generic;

namespace Mafi {
    /// <summary>
    /// Keeps every message so that a run or a test can read the log.
    /// </summary>
    public static class Log {
        public static readonly List<string> Entries = new List<string>();

        public static void Warning(string message) { Entries.Add("Warning: " + message); }

        public static void Error(string message) { Entries.Add("Error: " + message); }

        public static void Exception(Exception exception, string message) {
            Entries.Add("Exception: " + message + " " + exception.Message);
        }
    }

    public interface IEvent { }

    public interface IEvent<T> { }

    public interface IEvent<T1, T2> { }

    /// <summary>
    /// Handlers run in the order they were added; one added twice runs twice.
    /// </summary>
    public abstract class EventBase<TAction> where TAction : Delegate {
        protected readonly List<KeyValuePair<object, TAction>> Handlers = new List<KeyValuePair<object, TAction>>();

        public void AddNonSaveable(object owner, TAction handler) {
            Handlers.Add(new KeyValuePair<object, TAction>(owner, handler));
        }

        public void RemoveNonSaveable(object owner, TAction handler) {
            Handlers.Remove(new KeyValuePair<object, TAction>(owner, handler));
        }
    }

    public sealed class Event : EventBase<Action>, IEvent {
        public void Invoke() {
            foreach (KeyValuePair<object, Action> handler in Handlers.ToArray()) { handler.Value(); }
        }
    }

    public sealed class Event<T> : EventBase<Action<T>>, IEvent<T> {
        public void Invoke(T arg) {
            foreach (KeyValuePair<object, Action<T>> handler in Handlers.ToArray()) { handler.Value(arg); }
        }
    }

    public sealed class Event<T1, T2> : EventBase<Action<T1, T2>>, IEvent<T1, T2> {
        public void Invoke(T1 arg1, T2 arg2) {
            foreach (KeyValuePair<object, Action<T1, T2>> handler in Handlers.ToArray()) { handler.Value(arg1, arg2); }
        }
    }

    public readonly struct Option<T> where T : class {
        public readonly T ValueOrNull;

        public Option(T value) { ValueOrNull = value; }

        public bool HasValue => ValueOrNull != null;
        public T Value => ValueOrNull ?? throw new InvalidOperationException("Option has no value.");

        public static implicit operator Option<T>(T value) { return new Option<T>(value); }
    }

    public readonly record struct Tile2i(int X, int Y);

    public readonly record struct Duration(int Ticks) {
        public static readonly Duration Zero = default;

        public static bool operator >(Duration left, Duration right) { return left.Ticks > right.Ticks; }

        public static bool operator <(Duration left, Duration right) { return left.Ticks < right.Ticks; }
    }

    public readonly record struct Percent(int RawValue) {
        public static readonly Percent Zero = default;

        public static Percent operator +(Percent left, Percent right) { return new Percent(left.RawValue + right.RawValue); }
    }

    public readonly record struct PartialQuantityLarge(long Value) {
        public static PartialQuantityLarge operator +(PartialQuantityLarge left, PartialQuantityLarge right) {
            return new PartialQuantityLarge(left.Value + right.Value);
        }
    }

    /// <summary>
    /// Hands the game's services to a mod by their type.
    /// </summary>
    public sealed class DependencyResolver {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        public void Register<T>(T instance) { m_instances[typeof(T)] = instance; }

        public T Resolve<T>() { return (T)m_instances[typeof(T)]; }
    }
}

namespace Mafi.Collections {
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue> { }

    public class CountedList<T> : List<T> { }
}

namespace Mafi.Localization {
    public readonly record struct LocStr(string Id, string TranslatedString);

    public readonly record struct LocStrFormatted(string Value) {
        public static implicit operator LocStrFormatted(LocStr value) { return new LocStrFormatted(value.TranslatedString); }
    }

    public static class LocExtensions {
        public static LocStrFormatted AsLoc(this string value) { return new LocStrFormatted(value); }
    }
}
