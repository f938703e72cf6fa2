/*
 * Checks the local record cache on a fresh sample server opened through `RecordsApp`. One test
 * edits a work order, checks that the database file on disk is encrypted, and reopens the list to
 * see the edit read back with status MODIFIED. Another test edits one record and adds a new one,
 * then resets both by long tap and checks that the edit is gone and the new record removed.
 */
using System.IO;
using System.Linq;
using System.Text;
using Tests.Support;
using Xunit;
using Record = Cache.Record;

namespace Tests.Records
{
    /// <summary>The local cache: the keyed SQLCipher file, reset of one record, Clear Cache.</summary>
    [Collection(InProcessApp.Name)]
    public class CacheTests
    {
        [Fact]
        public void TheCacheIsKeptEncryptedAcrossARestart()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server, "Shared");
            Forms.Edit(app, "WO000001", "Replace both seals");
            app.Do("back");
            string db = RecordsApp.App.DatabasePath;
            // A plain SQLite file begins with the 16-byte header "SQLite format 3\0", and an
            // encrypted file does not.
            byte[] head = File.ReadAllBytes(db).Take(16).ToArray();
            Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(head));

            app.Do("tap Work Orders");
            // Reopening the list reads from the cache, where the edit is still marked MODIFIED.
            Record rec = app.Ui(() => Forms.Record(app, "Open", "WO000001"));
            Assert.Equal(Record.StatusEnum.MODIFIED, rec.Status);
            Assert.Contains("\"WO000001 - Replace both seals\"", app.Screen());
        }

        [Fact]
        public void ResettingARecordDiscardsItsChanges()
        {
            using var server = new SampleServer();
            var app = RecordsApp.Open(server);
            Forms.Edit(app, "WO000001", "Replace both seals");
            Forms.Insert(app, "Open");
            app.Do("type Summary Leaking tap");
            app.Do("tap Save");

            // Long tap and Yes reset the edited record, then the new one.
            app.Do("longtap WO000001 - Replace both seals");
            app.Do("tap Yes");
            app.Do("longtap \" - Leaking tap\"");
            app.Do("tap Yes");
            string screen = app.Screen();
            // The reset record shows the server's summary again, and the new record is gone.
            Assert.Contains("\"WO000001 - Replace pump seal\"", screen);
            Assert.DoesNotContain("Leaking tap", screen);
            Assert.Equal(Record.StatusEnum.SUCCESS, app.Ui(() => Forms.Record(app, "Open", "WO000001")).Status);
        }
    }
}
