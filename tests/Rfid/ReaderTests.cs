/*
 * Connects to the RFID reader through ReaderConnectionManager and drives it with the AsciiProtocol
 * commander. First it configures the trigger switch for inventory and checks that a press reports
 * each tag's EPC and RSSI through the InventoryCommand responder. It then writes user memory on
 * one tag, selected by its EPC, and reads the same data back. Both responders are added to the
 * commander before its Transport is set. A ManualResetEventSlim lets the test wait for the press's
 * inventory to finish.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Devices;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Commands;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using Xunit;

namespace Tests.Rfid
{
    public class ReaderTests
    {
        [Fact]
        public async Task TriggerInventoryReportsTagsAndWriteIsReadBack()
        {
            var manager = new ReaderConnectionManager(new Android.App.Application());
            // Connects to the first reader the manager lists.
            await manager.ConnectAsync((await manager.ListAvailableReadersAsync()).First());
            var commander = new AsciiCommander();
            commander.AddSynchronousResponder();
            var trigger = new InventoryCommand();
            var tags = new List<string>();
            var complete = new ManualResetEventSlim();
            // Each tag becomes "EPC RSSI" in the order it is reported, and CommandComplete sets
            // the event after the last one.
            trigger.TransponderReceived += (s, e) => tags.Add(e.Transponder.Epc + " " + e.Transponder.Rssi);
            trigger.Response.CommandComplete += (s, e) => complete.Set();
            commander.AddResponder(trigger.Responder);
            commander.Transport = manager.ConnectionTransport;

            // The switch is set to run an inventory on a single press and report it
            // asynchronously, which the trigger command's responder then picks up.
            var press = await commander.ExecuteAsync(new SwitchActionCommand { AsynchronousReportingEnabled = TriState.Yes, SinglePressAction = SwitchAction.Inventory, ResetParameters = true });
            Assert.True(press.Response.IsSuccessful);
            // TakeNoAction sets the inventory's output (EPC and RSSI) without running one, so only
            // the press below produces reads.
            await commander.ExecuteAsync(new InventoryCommand { IncludeEpc = TriState.Yes, IncludeTransponderRssi = TriState.Yes, TakeNoAction = true, ResetParameters = true });
            // Press simulates the trigger with the two listed tags in the field.
            RfidReader.Instance.Press("3000E2001234,3000E2005678");
            Assert.True(complete.Wait(5000));
            Assert.Equal(new[] { "3000E2001234 -55", "3000E2005678 -55" }, tags);

            // The select mask matches the EPC bank for 48 bits from bit 32, the 12 hex digits of
            // the target EPC. Length is in words: the 8 hex digits of data make 2.
            var write = await commander.ExecuteAsync(new WriteSingleTransponderCommand { Bank = Databank.User, Data = "48690000", Length = 2, SelectBank = Databank.ElectronicProductCode, SelectData = "3000E2005678", SelectLength = 48, SelectOffset = 32 });
            Assert.True(write.IsTransponderFound);
            Assert.Equal(2, write.WordsWritten);
            var read = await commander.ExecuteAsync(new ReadTransponderCommand { Bank = Databank.User, Length = 2, SelectBank = Databank.ElectronicProductCode, SelectData = "3000E2005678", SelectLength = 48, SelectOffset = 32 });
            Assert.Equal("48690000", read.Transponders.Single().ReadData);
            manager.Disconnect();
        }
    }
}
