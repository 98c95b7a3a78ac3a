/*
 * Tests for the plug-in's local HTTP dashboard: the page, /state, /apply, /reset, /bank,
 * /placement and the dialog endpoints. Each test starts the host and talks to it over one
 * HttpClient, then checks both the HTTP status and the plug-in's static data. Several tests assert
 * the old value right after a post and the new one only after PebbleHost.Step has run a frame, so
 * accepted posts take effect on the next frame, not during the request. Saved results are checked
 * by reading the JSON files under the host root's config folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Pebble;
using Xunit;

namespace Pebble.Tests
{
    public class DashboardTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test gets its own
        /// client and Dispose closes it after that test.
        /// </summary>
        private readonly HttpClient m_http = new HttpClient();

        public void Dispose()
        {
            m_http.Dispose();
            // Stopping the host in Dispose rather than at the end of each test means it also
            // happens when an assertion fails, so the next test's Start does not meet a host that
            // is still running.
            PebbleHost.Stop();
        }

        private string Url(string path) => "http://127.0.0.1:" + PebbleHost.Port + path;

        private static string PricingFile => Path.Combine(PebbleHost.Root, "config", "pebble_pricing.json");

        /// <summary>
        /// Sends the body as UTF-8 JSON. An Origin header is added only when origin is given.
        /// Without one the server still answers OK, as the other tests show.
        /// </summary>
        private async Task<HttpResponseMessage> Post(string path, string body, string origin = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            if (origin != null) request.Headers.Add("Origin", origin);
            return await m_http.SendAsync(request);
        }

        private async Task<JObject> State() => JObject.Parse(await m_http.GetStringAsync(Url("/state")));

        [Fact]
        public async Task PageCarriesTheMenubarAndStateEverySection()
        {
            PebbleHost.Start();
            // Ten coins given here are what /state reports below as the bank's GoldHeld.
            Window.Give("Coins", 10);

            string page = await m_http.GetStringAsync(Url("/"));
            Assert.Contains("<nav class='top'>", page);
            Assert.Contains("<a class='here' href='http://127.0.0.1:8789/'>Pebble</a>", page);
            // Splitting on class='here' and skipping the first piece leaves one piece per
            // occurrence, so Single means exactly one menubar link is marked as the current page.
            Assert.Single(page.Split("class='here'").Skip(1));
            // No leftover "{{" means every template placeholder in the page was filled in.
            Assert.DoesNotContain("{{", page);
            Assert.Contains("nav.top a.here", page);
            Assert.Contains("/dialog_apply", page);

            JObject state = await State();
            // All nine sections must exist and have content, so a section that serialises as empty
            // fails here with its name as the message.
            foreach (string key in new[] { "Workshop", "Packs", "Harness", "Potions", "Curios", "Provisions", "Bounties", "Barter", "Bank" })
                Assert.True(state[key] != null && state[key].HasValues, key);
            // 20 is the default stone cost, the same value /reset brings back in the next test.
            Assert.Equal(20, (int)state["Workshop"]["StoneCost"]);
            Assert.Equal(5, state["Packs"].Count());
            Assert.True((bool)state["Bank"]["PlayerConnected"]);
            Assert.Equal("Player", (string)state["Bank"]["PlayerName"]);
            Assert.Equal(0, (long)state["Bank"]["Balance"]);
            Assert.Equal(10, (int)state["Bank"]["GoldHeld"]);
        }

        [Fact]
        public async Task ApplyChangesPricingOnTheNextFrameAndResetBringsTheDefaultsBack()
        {
            PebbleHost.Start();

            // The page posts /state's sections back under the pricing data's own names.
            JObject state = await State();
            // The page's names differ from /state's in three places: Packs is posted as
            // BackpackUpgrades, Harness as HarnessTiers and Curios as RareCurios.
            var body = new JObject
            {
                ["Workshop"] = state["Workshop"], ["BackpackUpgrades"] = state["Packs"], ["HarnessTiers"] = state["Harness"],
                ["Potions"] = state["Potions"], ["RareCurios"] = state["Curios"], ["Provisions"] = state["Provisions"],
                ["Bounties"] = state["Bounties"], ["Barter"] = state["Barter"]
            };
            body["Potions"][0]["Price"] = 999;
            body["Workshop"]["StoneCost"] = 33;
            ((JArray)body["Barter"]).RemoveAt(0);
            ((JArray)body["BackpackUpgrades"][0]["Materials"]).RemoveAt(0);

            Assert.Equal(HttpStatusCode.OK, (await Post("/apply", body.ToString())).StatusCode);
            // The post has answered OK, yet the price is still the default 15 until a frame runs.
            Assert.Equal(15, PebblePricing.Data.Potions[0].Price);
            PebbleHost.Step();
            Assert.Equal(999, PebblePricing.Data.Potions[0].Price);
            // The workshop's stone cost also lands in PebbleSettings, not only in the pricing
            // data.
            Assert.Equal(33, PebbleSettings.BuildStoneCost.Value);
            // Removing the first barter row moves "AmberPearl" to the front. The default first row
            // is "Amber", as the reset check below shows.
            Assert.Equal("AmberPearl", PebblePricing.Data.Barter[0].Prefab);
            // Dropping one material from the first pack leaves three, so that default pack lists
            // four.
            Assert.Equal(3, PebblePricing.Data.BackpackUpgrades[0].Materials.Count);
            Assert.Equal(999, (int)JObject.Parse(File.ReadAllText(PricingFile))["Potions"][0]["Price"]);
            state = await State();
            Assert.Equal(999, (int)state["Potions"][0]["Price"]);

            // Posted under /state's own names the backpack rows are missing, and the whole set
            // falls back to the defaults.
            await Post("/apply", state.ToString());
            PebbleHost.Step();
            // The state-named post is accepted but resets everything, so the potion price is back
            // to 15 rather than 999.
            Assert.Equal(15, PebblePricing.Data.Potions[0].Price);

            await Post("/apply", body.ToString());
            PebbleHost.Step();
            // /reset takes an empty body. Like /apply, it is applied only on the following Step.
            Assert.Equal(HttpStatusCode.OK, (await Post("/reset", "")).StatusCode);
            PebbleHost.Step();
            Assert.Equal(15, PebblePricing.Data.Potions[0].Price);
            Assert.Equal(20, PebbleSettings.BuildStoneCost.Value);
            Assert.Equal("Amber", PebblePricing.Data.Barter[0].Prefab);
            // The reset is written to the pricing file as well as to memory.
            Assert.Equal(15, (int)JObject.Parse(File.ReadAllText(PricingFile))["Potions"][0]["Price"]);
        }

        [Fact]
        public async Task BankActionsTakeEffectOnTheNextFrame()
        {
            PebbleHost.Start();
            string bankFile = Path.Combine(PebbleHost.Root, "config", "pebble_bank.json");

            Assert.Equal(HttpStatusCode.OK, (await Post("/bank", "{\"action\":\"deposit\",\"amount\":500}")).StatusCode);
            // A deposit is queued like the pricing changes: zero until the frame runs, 500 after
            // it.
            Assert.Equal(0, PebbleBank.Balance);
            PebbleHost.Step();
            Assert.Equal(500, PebbleBank.Balance);
            Assert.Equal(500, (long)(await State())["Bank"]["Balance"]);
            // The new balance is persisted to pebble_bank.json as well as shown by /state.
            Assert.Contains("500", File.ReadAllText(bankFile));

            // Withdrawing more than there is leaves nothing, not a debt; a negative balance is
            // ignored; set takes its balance field, not the amount.
            await Post("/bank", "{\"action\":\"withdraw\",\"amount\":800}");
            PebbleHost.Step();
            Assert.Equal(0, PebbleBank.Balance);
            await Post("/bank", "{\"action\":\"set\",\"amount\":7,\"balance\":42}");
            await Post("/bank", "{\"action\":\"set\",\"balance\":-5}");
            PebbleHost.Step();
            // 42 comes from the first set's balance field. Its amount of 7 is ignored, and the
            // second set, with -5, changes nothing.
            Assert.Equal(42, PebbleBank.Balance);

            // Truncated JSON on /bank gives 400, while the same kind of body on /apply gives 500
            // in the refusal test.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("/bank", "{\"action\":")).StatusCode);
        }

        [Fact]
        public async Task PlacementIsClampedOnTheWayOutAndOnTheWayIn()
        {
            PebbleHost.Start();
            WorkshopConfig workshop = PebblePricing.Data.Workshop;
            // Out-of-range values are written straight into the live pricing data, bypassing the
            // endpoint, to see what GET /placement reports.
            workshop.NpcScale = 0.1f;
            workshop.NpcOffsetX = 7f;
            workshop.NpcOffsetZ = -5.5f;
            workshop.NpcYaw = -90f;

            JObject got = JObject.Parse(await m_http.GetStringAsync(Url("/placement")));
            // Worked values: scale 0.1 reads back as 2, offsets 7 and -5.5 as 4 and -4, and yaw
            // -90 wraps to 270.
            Assert.Equal(2f, (float)got["NpcScale"]);
            Assert.Equal(4f, (float)got["NpcOffsetX"]);
            Assert.Equal(-4f, (float)got["NpcOffsetZ"]);
            Assert.Equal(270f, (float)got["NpcYaw"]);

            // Going in: scale 9 is stored as 3, offset Y -9 as -4, and yaw 725 as 5, which is 725
            // minus two full turns. Offsets inside the range, 1.5 and 0, pass unchanged.
            string body = "{\"NpcScale\":9,\"NpcOffsetX\":1.5,\"NpcOffsetY\":-9,\"NpcOffsetZ\":0,\"NpcYaw\":725}";
            Assert.Equal(HttpStatusCode.OK, (await Post("/placement", body)).StatusCode);
            PebbleHost.Step();
            // Re-read after Step, because the workshop object held earlier may have been replaced.
            workshop = PebblePricing.Data.Workshop;
            Assert.Equal(3f, workshop.NpcScale);
            Assert.Equal(1.5f, workshop.NpcOffsetX);
            Assert.Equal(-4f, workshop.NpcOffsetY);
            Assert.Equal(5f, workshop.NpcYaw);
            // The stored scale reaches PebbleSettings and the pricing file too.
            Assert.Equal(3f, PebbleSettings.NpcScale.Value);
            Assert.Equal(3f, (float)JObject.Parse(File.ReadAllText(PricingFile))["Workshop"]["NpcScale"]);
        }

        [Fact]
        public async Task DialogApplyReplacesTheLinesAndSavesTheFile()
        {
            PebbleHost.Start();
            // The built-in dialog already has greetings before anything is posted.
            Assert.NotEmpty(JObject.Parse(await m_http.GetStringAsync(Url("/dialog_state")))["Greeting"]);

            string body = "{\"Greeting\":[{\"Text\":\"Hail, stonefriend\",\"AudioFile\":\"\"}],\"Broke\":[{\"Text\":\"No coin, no stone\",\"AudioFile\":\"broke.wav\"}]}";
            Assert.Equal(HttpStatusCode.OK, (await Post("/dialog_apply", body)).StatusCode);
            PebbleHost.Step();

            Assert.Equal("Hail, stonefriend", PebbleDialog.Data.Greeting.Single().Text);
            Assert.Equal("broke.wav", PebbleDialog.Data.Broke.Single().AudioFile);
            // Sections left out of the posted body end up empty, rather than keeping their earlier
            // lines.
            Assert.Empty(PebbleDialog.Data.Random);
            Assert.Empty(PebbleDialog.Data.Purchase);
            // The dialog is saved in DialogDir, not in the config folder used for pricing and the
            // bank.
            string saved = File.ReadAllText(Path.Combine(PebbleHost.DialogDir, "pebble_dialog.json"));
            Assert.Contains("Hail, stonefriend", saved);
            Assert.Equal("No coin, no stone", (string)JObject.Parse(await m_http.GetStringAsync(Url("/dialog_state")))["Broke"][0]["Text"]);
        }

        [Fact]
        public async Task ForeignOriginsWrongMethodsAndBadBodiesAreRefused()
        {
            PebbleHost.Start();

            // A deposit with another site's Origin is refused with 403, and the balance check
            // below shows it never took effect.
            var foreign = await Post("/bank", "{\"action\":\"deposit\",\"amount\":500}", "http://example.invalid");
            Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);
            // A foreign Referer alone, with no Origin header, is refused too.
            var referred = new HttpRequestMessage(HttpMethod.Post, Url("/reset"));
            referred.Headers.Referrer = new Uri("http://example.invalid/page");
            Assert.Equal(HttpStatusCode.Forbidden, (await m_http.SendAsync(referred)).StatusCode);
            // The dashboard's own origin, under either host name, is let through.
            var own = await Post("/bank", "{\"action\":\"deposit\",\"amount\":1}", "http://localhost:" + PebbleHost.Port);
            Assert.Equal(HttpStatusCode.OK, own.StatusCode);
            PebbleHost.Step();
            // The own-origin deposit of 1 took effect after Step, so the balance is 1, not 501.
            Assert.Equal(1, PebbleBank.Balance);

            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await m_http.GetAsync(Url("/apply"))).StatusCode);
            // A body of JSON null parses but gives no object, which both apply endpoints answer
            // with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("/apply", "null")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("/dialog_apply", "null")).StatusCode);
            // Malformed JSON on /apply is answered with 500, not 400.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Post("/apply", "{")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await m_http.GetAsync(Url("/nothing"))).StatusCode);
            PebbleHost.Step();
            // After a frame the potion price is still the default 15, so none of the refused or
            // failed posts changed the pricing.
            Assert.Equal(15, PebblePricing.Data.Potions[0].Price);
        }
    }
}
