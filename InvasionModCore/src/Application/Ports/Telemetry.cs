using System;

namespace InvasionMod.Core.Application.Ports
{
    /// <summary>Usage events and errors shipped to the backend.</summary>
    public interface ITelemetry
    {
        void Event(string name, string detail);
        void Error(string message);
    }

    /// <summary>Telemetry that goes nowhere, for the use cases built without it.</summary>
    public sealed class NullTelemetry : ITelemetry
    {
        public static NullTelemetry Instance { get; } = new NullTelemetry();

        private NullTelemetry()
        {
        }

        public void Event(string name, string detail)
        {
        }

        public void Error(string message)
        {
        }
    }

    /// <summary>
    /// One HTTP POST at a time. done gets the status (0 when nothing came back) and the body.
    /// </summary>
    public interface ITelemetryTransport
    {
        bool Busy { get; }
        void Post(string url, string contentType, string body, string? bearer, Action<long, string?> done);
    }

    /// <summary>Where the anonymous identity's refresh token is kept between runs.</summary>
    public interface ITelemetryIdentityStore
    {
        /// <summary>Null or empty when there is none.</summary>
        string? Load();
        void Save(string refreshToken);
        void Clear();
    }

    /// <summary>The character's saved pact data, by key.</summary>
    public interface ICovenantStore
    {
        /// <summary>False while there is no character to read or write.</summary>
        bool Available { get; }
        /// <summary>Null when the key is absent.</summary>
        string Read(string key);
        void Write(string key, string value);
    }

    /// <summary>The invader's streak of won invasions, saved in the character.</summary>
    public interface IStreakStore
    {
        int Read();
        void Write(int streak);
    }
}
