using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ValheimAnno.Tests
{
    /// <summary>Another player's colony: its hello and its diplomacy requests, as the routed RPC hands them over.</summary>
    [Collection("game")]
    public class MultiplayerTests
    {
        public MultiplayerTests(GameFixture game) { }

        const long Peer = 0x5EC0DBEEF2L, Them = 484848;

        /// <summary>
        /// Hands a message of the session `sender` to the handler registered under `rpc`, through the
        /// game stand-in's routed RPC dispatch (the stand-in has no second peer that could send it).
        /// </summary>
        static void From(long sender, string rpc, ZPackage p)
        {
            var handlers = (IDictionary)typeof(ZRoutedRpc).GetField("m_functions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZRoutedRpc.instance);
            typeof(ZRoutedRpc).GetMethod("Call", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { handlers[rpc.GetStableHashCode()], sender, new object[] { p } });
        }

        /// <summary>A hello (protocol 4) of colony c: PvP on, no stances, no town members.</summary>
        static ZPackage Hello(long c)
        {
            var p = new ZPackage();
            p.Write(4); p.Write(c); p.Write(4711L); p.Write("Testholm"); p.Write("Tester");
            p.Write(300f); p.Write(-200f); p.Write(40f); p.Write(12); p.Write(9); p.Write(false);
            p.Write(true); p.Write(0);
            p.Write(0);
            return p;
        }

        static ZPackage Request(string kind)
        {
            var p = new ZPackage();
            p.Write(1); p.Write(kind); p.Write(Them); p.Write(""); p.Write(0); p.Write(""); p.Write(0); p.Write(0); p.Write(0L);
            return p;
        }

        [Fact]
        public void AnotherColonysHelloIsKeptAndItsAllianceOfferIsTakenOnlyFromItsOwnSession()
        {
            bool active = AnnoMode.Active;
            try
            {
                // Our own hello comes back to us and is no other colony.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Peers.RpcHello, Hello(Them));
                Assert.Null(Peers.Of(Them));
                From(Peer, Peers.RpcHello, Hello(Them));
                Peers.Info i = Peers.Of(Them);
                Assert.NotNull(i);
                Assert.Equal(("Testholm", "Tester", Peer, 12, 9, true), (i.Name, i.Owner, i.Peer, i.Buildings, i.Pop, i.Pvp));
                Assert.True(i.Online);

                if (!active) GameFixture.Key(Key.F7);
                From(Peer, Diplo.Rpc, Request("ally?"));
                GameFixture.Frames(2);
                Assert.Contains("Tester offers you an alliance", GameFixture.Screen());
                GameFixture.Click("Accept");
                Assert.True(Diplo.Allied(Col.Me, Them));
                Assert.Contains(AnnoWorld.Data.Relations, r => r.K == Them.ToString() && r.V == (int)Diplo.Stance.Ally);

                // Another session cannot speak for that colony; its own can.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Diplo.Rpc, Request("allyend"));
                Assert.True(Diplo.Allied(Col.Me, Them));
                From(Peer, Diplo.Rpc, Request("allyend"));
                Assert.Equal(Diplo.Stance.None, Diplo.StanceOf(Col.Me, Them));
                Assert.DoesNotContain(AnnoWorld.Data.Relations, r => r.K == Them.ToString());

                // They declared war and then offer peace: accepting ends their war too.
                From(Peer, Diplo.Rpc, Request("war"));
                Assert.Equal(Diplo.Stance.War, Diplo.StanceOf(Them, Col.Me));
                From(Peer, Diplo.Rpc, Request("peace?"));
                GameFixture.Frames(2);
                GameFixture.Click("Accept");
                Assert.Equal(Diplo.Stance.None, Diplo.StanceOf(Them, Col.Me));
            }
            finally
            {
                if (Peers.Of(Them) != null && Diplo.StanceOf(Col.Me, Them) != Diplo.Stance.None) From(Peer, Diplo.Rpc, Request("allyend"));
                Peers.All.Remove(Them);
                if (AnnoMode.Active != active) GameFixture.Key(Key.F7);
                AnnoMode.ClearNotes();
            }
        }
    }
}
