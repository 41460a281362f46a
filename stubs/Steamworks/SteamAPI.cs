// Stand-in for Steamworks.NET's call results and SteamAPI.RunCallbacks: an asynchronous call
// (lobby list, lobby creation) gets a handle at once and its answer is handed, on the next
// RunCallbacks, to every CallResult set on that handle. The host runs RunCallbacks each frame.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        private static ulong _lastCall;
        private static readonly List<(SteamAPICall_t call, object result)> Answers = new List<(SteamAPICall_t, object)>();
        internal static readonly List<ICallResult> Waiting = new List<ICallResult>();

        /// <summary>Delivers the answers of the calls made since the last run.</summary>
        public static void RunCallbacks()
        {
            var ready = Answers.ToArray();
            Answers.Clear();
            foreach (var (call, result) in ready)
            {
                foreach (ICallResult waiting in Waiting.ToArray())
                {
                    if (waiting.Handle.m_SteamAPICall == call.m_SteamAPICall) waiting.Deliver(result);
                }
            }
        }

        /// <summary>Starts a call whose answer is ready: it goes out on the next RunCallbacks.</summary>
        internal static SteamAPICall_t Answer(object result)
        {
            var call = new SteamAPICall_t(++_lastCall);
            Answers.Add((call, result));
            return call;
        }
    }

    internal interface ICallResult
    {
        SteamAPICall_t Handle { get; }
        void Deliver(object result);
    }

    public sealed class CallResult<T> : ICallResult
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate _func;

        public SteamAPICall_t Handle { get; private set; } = SteamAPICall_t.Invalid;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { _func = func };

        /// <summary>Waits for the answer of <paramref name="hAPICall"/>; a later Set replaces it.</summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            Handle = hAPICall;
            if (!SteamAPI.Waiting.Contains(this)) SteamAPI.Waiting.Add(this);
        }

        void ICallResult.Deliver(object result)
        {
            SteamAPI.Waiting.Remove(this);
            Handle = SteamAPICall_t.Invalid;
            if (result is T answer) _func?.Invoke(answer, false);
            else _func?.Invoke(default, true);
        }
    }
}
