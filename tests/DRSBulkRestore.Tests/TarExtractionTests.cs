/*
 * Tests for reading a backup TAR. OpenBackup is checked to parse the built backup into the message
 * database's FolderItems, MessageParts, Messages and Users tables. A backup without tbl_message
 * still yields its parts but no users. With SkipParsingTarIntoMdb set, the existing database is
 * reused and its rows are counted. Address strings are split into alias, name and address. A
 * refused licence and a file that is not a TAR both end in an ArgumentException, and Main exits
 * with 1 for the latter.
 */
using System;
using System.IO;
using System.Linq;
using Chilkat;
using DRSBulkRestore.Lib;
using Xunit;

namespace DRSBulkRestore.Tests
{
    public class TarExtractionTests : TestBackup
    {
        [Fact]
        public void ParsesBackupTarIntoTheFourTables()
        {
            MessageDbFunctions msgDb = Program.OpenBackup(CreateBackup());
            string db = msgDb.MdbConnectionString;

            // The seen value goes through Convert.ToInt32 so the check holds whatever type the
            // column returns: msg-1 and msg-3 are seen, msg-2 is not.
            Assert.Equal(new[] { "mbx-msg-1|1", "mbx-msg-2|0", "mbx-msg-3|1" },
                Query(db, "SELECT mailboxobjectid, seen FROM FolderItems ORDER BY 1").Select(r => $"{r[0]}|{Convert.ToInt32(r[1])}"));

            object[] part = Query(db, "SELECT FileName, SequenceNumber, ToAlias, ToAddress, ToDisplayName, FromAddress, FromDisplayName, " +
                                      "MessageID, Subject, Read, PriorityUrgent, SensitivityPrivate FROM MessageParts WHERE MessageObjectID = 'msg-2'").Single();
            // SequenceNumber must come back as a long, because 0 as an int would not equal it as
            // an object.
            Assert.Equal(new object[] { "msg-2.wav", 0L, "bob", "bob@example.com", "Bob Baker", "carol@example.com", "Carol Cole",
                                        "<msg-2@example.com>", "Second", false, true, true }, part);

            object[] message = Query(db, "SELECT FromAlias, FromAddress, FromDisplayName, ToAlias, ToAddress, Subject, priorityUrgent, " +
                                         "sensitivityPrivate, IsSecure FROM Messages WHERE ObjectId = 'msg-2'").Single();
            Assert.Equal(new object[] { "carol", "carol@example.com", "Carol Cole", "bob", "bob@example.com", "Second", true, true, false }, message);

            // carol appears only as a sender and is not among the users; only the recipients bob
            // and dave are.
            Assert.Equal(new[] { "bob|Bob Baker|bob@example.com", "dave|Dave Dunn|dave@example.com" },
                Query(db, "SELECT Alias, DisplayName, SMTPAddress FROM Users ORDER BY Alias").Select(r => string.Join("|", r)));
        }

        [Fact]
        public void ABackupWithoutAMessageTableParsesItsPartsAndFindsNoUsers()
        {
            MessageDbFunctions msgDb = Program.OpenBackup(CreateBackup("tbl_message.data"));

            // All three parts are still parsed without the message table, yet Users stays empty.
            Assert.Equal(3L, Query(msgDb.MdbConnectionString, "SELECT count(*) FROM MessageParts").Single()[0]);
            Assert.Empty(Query(msgDb.MdbConnectionString, "SELECT * FROM Users"));
        }

        [Fact]
        public void ReusesTheExistingMessageDatabaseAndCountsIt()
        {
            string strTarPath = CreateBackup();
            MessageDbFunctions msgDb = Program.OpenBackup(strTarPath);
            // After this delete the database holds 2 messages, while the TAR still holds 3.
            Query(msgDb.MdbConnectionString, "DELETE FROM Messages WHERE ObjectId = 'msg-3'");

            Program.SkipParsingTarIntoMdb = true;
            TarExtractionMethods tarExtraction = new TarExtractionMethods(Program.Log, strTarPath, new MessageDbFunctions(Program.Log, true));
            Assert.True(tarExtraction.ParseTarFileForData(msgDb));

            // The 2 messages show that the totals are counted from the reused database, not from
            // the TAR; users and parts are counted from it too, giving 2 and 3.
            Assert.Equal(new[] { 2, 2, 3 }, new[] { tarExtraction.lTotalMessages, tarExtraction.lTotalUsers, tarExtraction.lTotalMessageParts });
        }

        [Fact]
        public void ParseOutAddressStringSplitsDisplayNameAliasAndAddress()
        {
            TarExtractionMethods tarExtraction = new TarExtractionMethods(Program.Log, CreateBackup(), new MessageDbFunctions(Program.Log, false));

            Assert.True(tarExtraction.ParseOutAddressString("\"Bob Baker\" <bob@example.com>", out string alias, out string name, out string address));
            // The alias is the address before the "@", and the display name is taken from the
            // quotes.
            Assert.Equal(new[] { "bob", "Bob Baker", "bob@example.com" }, new[] { alias, name, address });

            Assert.True(tarExtraction.ParseOutAddressString("dave@example.com", out alias, out name, out address));
            // A bare address gives an empty display name.
            Assert.Equal(new[] { "dave", "", "dave@example.com" }, new[] { alias, name, address });

            Assert.False(tarExtraction.ParseOutAddressString("no address here", out alias, out name, out address));
            // Text with no address gives false and leaves all three outputs empty.
            Assert.Equal(new[] { "", "", "" }, new[] { alias, name, address });
        }

        [Fact]
        public void WithoutAValidLicenceTheTarExtractionDoesNotStart()
        {
            string strTarPath = CreateBackup();
            // With this flag off, the stub refuses every unlock, so the TAR component cannot
            // start.
            ChilkatComponent.AcceptsUnlockForTests = false;

            ArgumentException ex = Assert.Throws<ArgumentException>(() => Program.OpenBackup(strTarPath));
            Assert.Contains("failed unlocking Chilkat TAR", ex.Message);
        }

        [Fact]
        public void APathThatIsNotATarEndsInTheCodesErrorAndANonZeroExit()
        {
            string strNotATar = Path.Combine(Folder, "notes.tar");
            File.WriteAllText(strNotATar, "these are not the backups you are looking for");

            Assert.Throws<ArgumentException>(() => Program.OpenBackup(strNotATar));
            // The same bad file through Main is caught and ends in exit code 1.
            Assert.Equal(1, Program.Main(new[] { strNotATar, "127.0.0.1" }));
        }
    }
}
