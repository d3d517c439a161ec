/*
 * Keeps every player's enemy-count factor equal to the host's across a co-op session. The host
 * computes a factor in thousandths from player count and preset, freezes it at each level start
 * and broadcasts it over a registered external channel as a pipe-separated "F" message. Clients
 * store the latest one they receive, and send an "R" message to ask for it when they have none.
 * Tick throttles itself to half-second polls that track role changes, retry client requests and
 * make the host resend when the peer set changes. Start must run first, because sends are refused
 * while the channel is unregistered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SULFURTogether.Api;

namespace SulfurTogetherScaler
{
    internal static class FactorSync
    {
        /// <summary>
        /// Both sides register and send under this same id; OnReceive only sees messages sent on
        /// it.
        /// </summary>
        public const string ChannelId = "sts.factor";
        /// <summary>
        /// Tick does its work at most once per this many seconds of accumulated frame time.
        /// </summary>
        const float PollSeconds = 0.5f;

        /// <summary>
        /// Null until Start succeeds and again after Stop; TrySend returns false while it is null.
        /// </summary>
        static IExternalChannelRegistration _registration;
        static float _accum;
        /// <summary>
        /// Last seen peer key and session role, compared on each poll to detect changes; the empty
        /// initial key means the first poll that sees peers counts as a change.
        /// </summary>
        static string _lastPeerKey = "";
        static SessionRole _lastRole = SessionRole.None;

        // What the host sends to clients: the factor and the level it was decided for.
        internal sealed class State
        {
            /// <summary>
            /// Thousandths: 1000 means x1.0 and 2500 means x2.5.
            /// </summary>
            public int FactorMilli = 1000;
            public string Chapter = "";
            /// <summary>
            /// -1 marks a state not tied to a level, built for a request or a peer change rather
            /// than at a level start.
            /// </summary>
            public int LevelIndex = -1;
            public string Preset = "";
            public int Players = 1;
        }

        /// <summary>
        /// Polls left in which a client without host state keeps asking; 120 polls of 0.5 s give
        /// the 60 s named in the warning.
        /// </summary>
        static int _requestTicksLeft;
        const int RequestTicks = 120;
        static bool _requestSentOk;
        static State _hostState;
        static State _clientState;
        /// <summary>
        /// Lets the "no factor from the host" warning appear once each time this peer becomes a
        /// client.
        /// </summary>
        static bool _warnedNoHostState;

        /// <summary>
        /// Registers OnReceive for incoming messages. If this fails, _registration stays null,
        /// every later send returns false, and clients fall back to a factor of 1000.
        /// </summary>
        public static void Start()
        {
            try { _registration = NetExternalChannel.Register(ChannelId, OnReceive); }
            catch (Exception ex) { Plugin.Log.LogError("[STS] could not register channel 'sts.factor': " + ex.Message + ". Clients cannot receive the host's factor and will generate unscaled levels; disable the mod on the host or the levels will not match."); }
        }

        public static void Stop()
        {
            // Disposal is best-effort; any exception is swallowed so shutdown continues.
            try { _registration?.Dispose(); } catch { }
            _registration = null;
        }

        // Host side: factor for a player count under the current preset.
        public static int FactorMilliFor(int players, ScalePreset preset)
        {
            // Starts at 1000 and adds perExtra for each player beyond the first, then clamps to
            // cap. Mild with 3 players gives 1000 + 500*2 = 2000 (x2.0), and with 6 players 3500
            // is clamped to 3000. Linear with 5 players gives 5000, clamped to 4000. Any preset
            // other than Linear gets the Mild numbers.
            if (players <= 1) return 1000;
            int perExtra; int cap;
            if (preset == ScalePreset.Linear) { perExtra = 1000; cap = 4000; }      // x2/x3/x4
            else { perExtra = 500; cap = 3000; }                                     // mild: x1.5/x2/x2.5/x3
            // long arithmetic keeps a very large player count from overflowing before the cap is
            // applied.
            long f = 1000L + (long)perExtra * (players - 1);
            if (f > cap) f = cap;
            return (int)f;
        }

        public static int ScaleBudget(int budget, int factorMilli)
        {
            // Non-positive budgets and a factor of exactly x1.0 pass through unchanged.
            if (factorMilli == 1000 || budget <= 0) return budget;
            // Adding 500 before dividing rounds to nearest, half up: budget 7 at factor 1500 gives
            // (10500 + 500) / 1000 = 11. The long keeps budget * factor from overflowing.
            return (int)((((long)budget * factorMilli) + 500) / 1000);
        }

        /// <summary>
        /// Invariant culture makes logs show "1.500" with a dot whatever the system locale is.
        /// </summary>
        public static string Fmt(int factorMilli) => (factorMilli / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Decides the factor for a level about to be generated, and reports through source where
        /// it came from for the log line. Outside a session, or alone in one, the result is 1000.
        /// The host computes a fresh factor and broadcasts it, so a later preset change cannot
        /// alter the current level. A client returns the last factor it received.
        /// </summary>
        public static int FactorForLevelStart(string chapter, int levelIndex, out string source)
        {
            int players = PlayerCount();
            var role = SafeRole();
            if (!NetSessionInfo.IsSessionActive || role == SessionRole.None || players <= 1)
            {
                source = role == SessionRole.None ? "solo" : "session-of-one";
                return 1000;
            }

            if (role == SessionRole.Host)
            {
                int fh = FactorMilliFor(players, Plugin.Preset.Value);
                // Stored so that late requests and peer changes resend the same factor the host
                // uses for this level.
                _hostState = new State { FactorMilli = fh, Chapter = chapter, LevelIndex = levelIndex, Preset = Plugin.Preset.Value.ToString(), Players = players };
                SendState(_hostState, ExternalTarget.AllPeers, null);
                source = "host-frozen";
                return fh;
            }

            // Client: use the latest factor received from the host.
            var st = _clientState;
            // A state sent for an earlier level still applies; only source records the mismatch.
            if (st != null)
            {
                bool exact = string.Equals(st.Chapter, chapter, StringComparison.Ordinal) && st.LevelIndex == levelIndex;
                source = exact ? "host-state" : "host-state-earlier-level";
                return st.FactorMilli;
            }

            // Asks right away, and reopens Tick's polling window if this send fails; the current
            // level still runs unscaled.
            SendRequest();
            if (!_warnedNoHostState)
            {
                _warnedNoHostState = true;
                Plugin.Log.LogWarning("[STS] no factor from the host; this level is not scaled. If this happens every level, the host does not have the mod.");
            }
            source = "no-host-state";
            return 1000;
        }

        public static void Tick(float dt)
        {
            // dt is unscaled frame time from Plugin.Update, so polling keeps the same rate when
            // game time is paused or slowed.
            _accum += dt;
            if (_accum < PollSeconds) return;
            _accum = 0f;
            try
            {
                var role = SafeRole();
                // Role changes are handled before the request and peer checks, so the client
                // counter is already refilled on the poll where the role flips.
                if (role != _lastRole)
                {
                    OnRoleChanged(_lastRole, role);
                    _lastRole = role;
                }

                if (role == SessionRole.None) return;

                // A request goes out on every poll, even after one succeeds, until a state arrives
                // or the counter reaches zero; only the first successful send is logged.
                if (role == SessionRole.Client && _clientState == null && _requestTicksLeft > 0)
                {
                    _requestTicksLeft--;
                    if (TrySend("R", ExternalTarget.HostOnly, null, quiet: true))
                    {
                        if (!_requestSentOk) Plugin.Log.LogInfo("[STS] asked the host for its factor");
                        _requestSentOk = true;
                    }
                    else if (_requestTicksLeft == 0)
                        Plugin.Log.LogWarning("[STS] could not reach the host within 60 s; levels are not scaled until its factor arrives");
                }

                string key = PeerKey();
                // On the host, a change resends the frozen level state, or before any level a
                // fresh one with LevelIndex -1, so newly joined clients get a factor. Clients only
                // record the key.
                if (key != _lastPeerKey)
                {
                    _lastPeerKey = key;
                    if (role == SessionRole.Host)
                    {
                        var sh = _hostState ?? new State();
                        if (_hostState == null) { int players = PlayerCount(); sh.FactorMilli = FactorMilliFor(players, Plugin.Preset.Value); sh.Preset = Plugin.Preset.Value.ToString(); sh.Players = players; }
                        SendState(sh, ExternalTarget.AllPeers, null);
                        Plugin.Log.LogInfo($"[STS] peers changed ({PlayerCount()} players); sent factor {Fmt(sh.FactorMilli)} to all clients");
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[STS] tick: " + ex.Message); }
        }

        static void OnRoleChanged(SessionRole from, SessionRole to)
        {
            Plugin.Log.LogInfo($"[STS] session role {from} -> {to}");
            // Leaving a session drops both states and the peer key, so a later session starts
            // clean.
            if (to == SessionRole.None) { _hostState = null; _clientState = null; _lastPeerKey = ""; return; }
            // Becoming a client discards any earlier host factor and restarts the 120-poll request
            // window and the one-time warning.
            if (to == SessionRole.Client) { _clientState = null; _requestTicksLeft = RequestTicks; _requestSentOk = false; _warnedNoHostState = false; return; }
            if (to == SessionRole.Host) { _hostState = null; /* host derives on its next level */ }
        }

        /// <summary>
        /// Only a host answers "R", sending straight back to the asker its frozen state or a fresh
        /// level-independent one. Only a client accepts
        /// "F|factor|chapter|levelIndex|preset|players", and only with at least six fields. A parse
        /// error lands in the catch and is logged, and the stored state stays as it was.
        /// </summary>
        static void OnReceive(string senderPeerId, byte[] payload)
        {
            try
            {
                string text = Encoding.UTF8.GetString(payload ?? Array.Empty<byte>());
                var parts = text.Split('|');
                if (parts.Length == 0) return;

                if (parts[0] == "R")
                {
                    if (SafeRole() != SessionRole.Host) return;
                    var st = _hostState;
                    if (st == null)
                    {
                        int players = PlayerCount();
                        st = new State { FactorMilli = FactorMilliFor(players, Plugin.Preset.Value), Preset = Plugin.Preset.Value.ToString(), Players = players };
                    }
                    SendState(st, ExternalTarget.SinglePeer, senderPeerId);
                    Plugin.Log.LogInfo("[STS] peer " + senderPeerId + " asked; sent factor " + Fmt(st.FactorMilli));
                    return;
                }

                if (parts[0] == "F" && parts.Length >= 6)
                {
                    if (SafeRole() != SessionRole.Client) return;
                    var st = new State
                    {
                        FactorMilli = int.Parse(parts[1], CultureInfo.InvariantCulture),
                        Chapter = parts[2],
                        LevelIndex = int.Parse(parts[3], CultureInfo.InvariantCulture),
                        Preset = parts[4],
                        Players = int.Parse(parts[5], CultureInfo.InvariantCulture)
                    };
                    // Factors below x1.0 or above x10.0 are rejected, and the previous client
                    // state is kept.
                    if (st.FactorMilli < 1000 || st.FactorMilli > 10000) { Plugin.Log.LogWarning($"[STS] ignored factor {st.FactorMilli} from host (out of range)"); return; }
                    _clientState = st;
                    Plugin.Log.LogInfo($"[STS] host factor {Fmt(st.FactorMilli)} preset={st.Preset} players={st.Players} for {(st.LevelIndex < 0 ? "next level" : st.Chapter + "/" + st.LevelIndex)}");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[STS] bad message from " + senderPeerId + ": " + ex.Message); }
        }

        static void SendState(State s, ExternalTarget target, string peerId)
        {
            // Uses the same field order that OnReceive parses; a null chapter or preset becomes an
            // empty field.
            var text = string.Join("|", new[] { "F", s.FactorMilli.ToString(CultureInfo.InvariantCulture), s.Chapter ?? "", s.LevelIndex.ToString(CultureInfo.InvariantCulture), s.Preset ?? "", s.Players.ToString(CultureInfo.InvariantCulture) });
            Send(text, target, peerId);
        }

        static void SendRequest()
        {
            // Restarts the 120-poll retry window only when this immediate attempt fails.
            if (!TrySend("R", ExternalTarget.HostOnly, null, quiet: true)) _requestTicksLeft = RequestTicks;
        }

        static void Send(string text, ExternalTarget target, string peerId) => TrySend(text, target, peerId, quiet: false);

        /// <summary>
        /// quiet suppresses failure logs for the repeated requests. Returns false when the channel
        /// is not registered, when the send is refused, or when it throws. Every message goes
        /// reliable and ordered.
        /// </summary>
        static bool TrySend(string text, ExternalTarget target, string peerId, bool quiet)
        {
            if (_registration == null) return false;
            try
            {
                bool ok = NetExternalChannel.Send(ChannelId, Encoding.UTF8.GetBytes(text), ExternalDelivery.ReliableOrdered, target, peerId);
                if (!ok && !quiet) Plugin.Log.LogWarning($"[STS] send to {target} refused by SULFUR Together: {text}");
                return ok;
            }
            catch (Exception ex) { if (!quiet) Plugin.Log.LogWarning($"[STS] send to {target} threw: {ex.Message}"); return false; }
        }

        /// <summary>
        /// Any exception while reading the role is treated as being outside a session.
        /// </summary>
        static SessionRole SafeRole() { try { return NetSessionInfo.Role; } catch { return SessionRole.None; } }

        // Host + currently connected peers.
        public static int PlayerCount()
        {
            // A null or empty peer list, or any exception, counts as one player, which yields
            // factor 1000.
            try { var peers = NetSessionInfo.Peers; return peers == null || peers.Count == 0 ? 1 : peers.Count; }
            catch { return 1; }
        }

        static string PeerKey()
        {
            try
            {
                var peers = NetSessionInfo.Peers;
                if (peers == null) return "";
                var ids = new List<string>(peers.Count);
                for (int i = 0; i < peers.Count; i++) ids.Add(peers[i].PeerId);
                // The ordinal sort makes the key independent of list order, so only a change in
                // who is connected alters it.
                ids.Sort(StringComparer.Ordinal);
                return string.Join(",", ids);
            }
            catch { return ""; }
        }
    }
}
