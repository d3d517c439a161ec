/*
 * Drives the plug-in through SendMessage as the loader does, and plays the other participants over
 * raw loopback connections that speak the session's line protocol. Start writes the .cfg before
 * Awake; Host or JoinAsClient then sets up a session and returns test-side peers. FramesUntil
 * pumps Dispatch and Update until a condition holds, and Level runs a spawn node and counts what
 * it placed. Dispose closes the connections, leaves the session and sends OnDestroy, so static
 * state does not carry into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LevelGeneration;
using PerfectRandom.Sulfur.Core;
using SULFURTogether.Api;
using UnityEngine;
using Xunit;

namespace SulfurTogetherScaler.Tests
{
    // One class, so its tests run one at a time: the plug-in and the session keep static state.
    public sealed class PluginTests : IDisposable
    {
        readonly Plugin _plugin = new Plugin();
        readonly List<TcpClient> _connections = new List<TcpClient>();
        /// <summary>
        /// Port of the session that Host opened; Join connects to it.
        /// </summary>
        int _port;

        // Another player, or the host, played by the test over a plain connection.
        sealed class Peer
        {
            readonly TcpClient _tcp;
            readonly StreamReader _reader;
            readonly StreamWriter _writer;

            public Peer(TcpClient tcp)
            {
                _tcp = tcp;
                // Five seconds, so a message that never arrives makes a read throw instead of
                // hanging the test.
                tcp.ReceiveTimeout = 5000;
                _reader = new StreamReader(tcp.GetStream());
                _writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
            }

            /// <summary>
            /// Counts only bytes still in the socket; lines the StreamReader has already buffered
            /// do not count.
            /// </summary>
            public bool Pending => _tcp.Available > 0;
            public string ReadLine() => _reader.ReadLine();
            public void Line(string line) => _writer.WriteLine(line);
            public void Send(string text) => Line("msg sts.factor " + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));

            // The next channel message, past the session's peer lists.
            public string Receive()
            {
                string line;
                // Discards every other line, such as "peers ..." lists, until a message on the
                // sts.factor channel arrives.
                while (!(line = ReadLine()).StartsWith("msg sts.factor ")) { }
                // The third space-separated field holds the base64 payload.
                return Encoding.UTF8.GetString(Convert.FromBase64String(line.Split(' ')[2]));
            }

            /// <summary>
            /// Skips earlier messages until one matches exactly; if none does, the read timeout
            /// ends the wait.
            /// </summary>
            public void Expect(string message) { while (Receive() != message) { } }
        }

        // Writes the plug-in's .cfg, then starts the plug-in as the loader does.
        void Start(string cfg = "")
        {
            // Same path that BaseUnityPlugin builds from the GUID, so Awake's Bind reads this
            // text. With an empty cfg every key takes its default.
            var path = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, cfg);
            _plugin.SendMessage("Awake");
        }

        // Frames of half a second each until done holds.
        void FramesUntil(Func<bool> done)
        {
            // Caps the wait at 500 frames with 10 ms sleeps, roughly five seconds, and then throws
            // TimeoutException.
            for (int i = 0; i < 500; i++)
            {
                NetSessionInfo.Dispatch();
                // Each frame reports half a second, whatever time really passed.
                Time.unscaledDeltaTime = 0.5f;
                _plugin.SendMessage("Update");
                // The condition is checked after Update, so FramesUntil(() => true) runs exactly
                // one frame.
                if (done()) return;
                Thread.Sleep(10);
            }
            throw new TimeoutException();
        }

        static int Level(string name = "Caves", string set = "CaveSet", int budget = 10)
        {
            // The environment id is always Caves and the index is always 2, matching "Caves|2" in
            // the expected factor messages; only the name and the set vary.
            StaticInstance<GameManager>.Instance = new GameManager { currentEnvironment = new WorldEnvironment { id = "Caves", name = name }, currentLevelIndex = 2 };
            var context = new LevelGenerationContext { Set = new LevelSet { name = set } };
            var generation = new SpawnEnemiesNode { packBudget = budget, Context = context, graph = new LevelGraph { name = "LevelGraph" } }.Execute();
            while (generation.MoveNext()) { }
            // With no scaling this equals the budget, 10 by default.
            return context.units.Count;
        }

        Peer Join(string id)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, _port);
            _connections.Add(tcp);
            var peer = new Peer(tcp);
            peer.Line("join " + id);
            return peer;
        }

        // Hosts a session that players - 1 others join.
        List<Peer> Host(int players)
        {
            // Port 0 picks a free port, and the listener is stopped so that NetSessionInfo.Host
            // can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            NetSessionInfo.Host(_port);
            // Players are named p1 to p(players-1), the same names FromHost lists.
            var peers = Enumerable.Range(1, players - 1).Select(i => Join("p" + i)).ToList();
            // The host's peer list counts itself plus each player whose join line was handled in
            // Dispatch.
            FramesUntil(() => NetSessionInfo.Peers.Count == players);
            return peers;
        }

        // Joins a session whose host the test plays.
        Peer JoinAsClient()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The connection waits in the listener's backlog until it is accepted on the next
            // line.
            NetSessionInfo.Join(((IPEndPoint)listener.LocalEndpoint).Port, "me");
            var tcp = listener.AcceptTcpClient();
            listener.Stop();
            _connections.Add(tcp);
            var host = new Peer(tcp);
            Assert.Equal("join me", host.ReadLine());
            // One frame with the client role in place before the test sends anything.
            FramesUntil(() => true);
            return host;
        }

        // The host's messages, then a peer list: once that list is in, the messages were handled.
        void FromHost(Peer host, int players, params string[] messages)
        {
            foreach (var m in messages) host.Send(m);
            // Both lines travel over one connection and are handled in arrival order. For 3
            // players the list is "peers host,p1,p2", and once it is in, the earlier messages were
            // handled.
            host.Line("peers host," + string.Join(",", Enumerable.Range(1, players - 1).Select(i => "p" + i)));
            FramesUntil(() => NetSessionInfo.Peers.Count == players);
        }

        public void Dispose()
        {
            foreach (var tcp in _connections) tcp.Close();
            NetSessionInfo.Leave();
            // One frame with no session before OnDestroy; whatever the closed connections still
            // queued was dropped by Leave.
            FramesUntil(() => true);
            _plugin.SendMessage("OnDestroy");
        }

        [Theory]
        [InlineData("Mild", 1, 10, 1000, 10)]
        [InlineData("Mild", 2, 7, 1500, 11)]   // 10.5 rounds up
        [InlineData("Mild", 6, 10, 3000, 30)]  // capped
        [InlineData("Linear", 3, 10, 3000, 30)]
        [InlineData("Linear", 5, 10, 4000, 40)] // capped
        public void Host_scales_the_level_by_its_preset_and_sends_the_factor(string preset, int players, int budget, int factor, int placed)
        {
            Start("[General]\nPreset = " + preset);
            var peers = Host(players);
            // Placed units are the budget times factor/1000, rounded up. With Mild, 2 players and
            // budget 7, the factor 1500 gives 10.5, so 11 units; with Mild and 6 players the
            // factor stops at 3000, so budget 10 places 30.
            Assert.Equal(placed, Level(budget: budget));
            // Fields: factor, environment id, level index, preset, player count.
            foreach (var p in peers) p.Expect($"F|{factor}|Caves|2|{preset}|{players}");
        }

        [Fact]
        public void Solo_level_places_its_budget()
        {
            Start();
            FramesUntil(() => true);
            Assert.Equal(10, Level());
        }

        /// <summary>
        /// The data expect environment exclusions to match the id ("Caves", after the space is
        /// trimmed) or the name case-insensitively ("grotto" against Grotto). An empty entry in the
        /// set list still lets CaveSet match.
        /// </summary>
        [Theory]
        [InlineData("[General]\nEnabled = false", "Caves", "CaveSet")]
        [InlineData("[Exclusions]\nExcludedEnvironments = Mines, Caves", "Grotto", "CaveSet")]
        [InlineData("[Exclusions]\nExcludedEnvironments = grotto", "Grotto", "CaveSet")]
        [InlineData("[Exclusions]\nExcludedLevelSets = ,CaveSet", "Caves", "CaveSet")]
        public void Disabled_or_excluded_level_in_a_session_is_unscaled(string cfg, string name, string set)
        {
            Start(cfg);
            Host(2);
            // Budget 10 is kept, where two players would otherwise get factor 1500.
            Assert.Equal(10, Level(name, set));
        }

        [Fact]
        public void Host_sends_the_factor_again_to_a_joining_player_and_answers_a_request()
        {
            Start();
            var first = Host(2)[0];
            Level();
            // With no cfg the preset is Mild, and two players give factor 1500.
            first.Expect("F|1500|Caves|2|Mild|2");
            var second = Join("p2");
            FramesUntil(() => NetSessionInfo.Peers.Count == 3);
            // The new player gets the current factor without asking for it.
            second.Expect("F|1500|Caves|2|Mild|2");
            second.Send("R");
            // Waits with frames running, because the host answers "R" only inside Dispatch and
            // Update.
            FramesUntil(() => second.Pending);
            Assert.Equal("F|1500|Caves|2|Mild|2", second.Receive());
        }

        [Fact]
        public void Client_uses_the_hosts_factor_and_keeps_it_over_bad_messages()
        {
            Start();
            var host = JoinAsClient();
            FromHost(host, 2, "F|1500|Caves|2|Mild|2");
            Assert.Equal(15, Level());
            // A factor of 500, one of 20000, a non-number and a message with too few fields all
            // leave the earlier factor in place, so the budget still scales to 15.
            FromHost(host, 3, "F|500|Caves|2|Mild|3", "F|20000|Caves|2|Mild|3", "F|x|Caves|2|Mild|3", "F|2000|Caves");
            Assert.Equal(15, Level());
        }

        [Fact]
        public void Client_without_a_factor_is_unscaled_and_asks_the_host()
        {
            Start();
            var host = JoinAsClient();
            // Before any factor arrives the budget stays at 10, and the level makes the client
            // send "R" to the host.
            Assert.Equal(10, Level());
            Assert.Equal("R", host.Receive());
        }

        [Fact]
        public void After_OnDestroy_a_level_is_unscaled()
        {
            Start();
            Host(2);
            // OnDestroy while still hosting a two-player session.
            _plugin.SendMessage("OnDestroy");
            Assert.Equal(10, Level());
        }
    }
}
