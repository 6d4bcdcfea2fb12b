/*
 * These tests call Peltavia's utility and model classes directly, and most of them reset the files
 * they touch before they start. The pairing-file and facade tests check round trips: values saved
 * through the public methods must load back unchanged, while the file on disk must not show them
 * in plain text. The settings test writes the XML layout that DiDownloadOption.Load reads. The IPC
 * and log tests poll or read files afterwards, because delivery and writing happen outside the
 * calling code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Peltavia.Communication;
using Peltavia.Constants;
using Peltavia.Model;
using Peltavia.Utilities;

using Xunit;

namespace Peltavia.Tests
{
    /// <summary>
    /// Peltavia's own classes below the user interface, run under Mono with HOME in a temporary
    /// folder (see the README's test command).
    /// </summary>
    public class PeltaviaTests
    {
        [Fact]
        public void PairingInfoIsKeptEncryptedAndLinkageCanBeClosedAndDeleted()
        {
            // Starting with no pairing file, the linkage setting loads as an empty string, not
            // null.
            DiLinkageUtility.DeletePairingInfo();
            Assert.Equal(string.Empty, DiLinkageUtility.LoadLinkageSetting());

            Assert.True(DiLinkageUtility.SaveLinkageSetting("header.payload.signature"));
            Assert.True(DiLinkageUtility.SaveTokenCode("code-1"));
            Assert.Equal("header.payload.signature", DiLinkageUtility.LoadLinkageSetting());
            Assert.Equal("code-1", DiLinkageUtility.LoadTokenCode());
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELNEVEL INC", "Peltavia Shared", "PairingInfo", "PairingInfo");
            // The token code must not appear in plain text in the file.
            Assert.DoesNotContain("code-1", File.ReadAllText(path));

            // Closing clears only the linkage setting and keeps the token code. A second close
            // reports false, because there is nothing left to close.
            Assert.True(DiLinkageUtility.CloseLinkage());
            Assert.Equal(string.Empty, DiLinkageUtility.LoadLinkageSetting());
            Assert.Equal("code-1", DiLinkageUtility.LoadTokenCode());
            Assert.False(DiLinkageUtility.CloseLinkage());

            DiLinkageUtility.DeletePairingInfo();
            Assert.False(File.Exists(path));
            // Once the file is gone, the token code also loads as empty.
            Assert.Equal(string.Empty, DiLinkageUtility.LoadTokenCode());
        }

        [Fact]
        public void FacadeReportsUnlinkedAndKeepsDownloadDataThroughTheEncryptedFile()
        {
            DiLinkageUtility.DeletePairingInfo();
            File.Delete(DiApplicationConstants.DownloadDataFilePath);
            var results = new List<DiApplicationConstants.DiProcessingResult>();
            MessageEventHandler handler = (sender, e) => results.Add(e.ProcessingResult);
            DiModelFacade.Instance.NotifyMessageId += handler;
            try
            {
                DiModelFacade.Instance.Initialize();
                // With no pairing info, Initialize raises exactly one message, ErrUnlink.
                Assert.Equal(DiApplicationConstants.DiProcessingResult.ErrUnlink, Assert.Single(results));

                var data = new DiDownloadData { LastDateTime = "20240102/07", ContentIds = new List<string> { "c1", "c2" } };
                Assert.True(DiModelFacade.Instance.TryUpdateDownloadData(new KeyValuePair<string, DiDownloadData>("user-1", data)));
                // LastDateTime keeps the "yyyyMMdd/HH" form as given. Its date must not be
                // readable in the saved file.
                Assert.DoesNotContain("20240102", File.ReadAllText(DiApplicationConstants.DownloadDataFilePath));

                // Initializing again reloads from the encrypted file, so the values below prove
                // the round trip. An unknown user gets data with an empty ContentIds list rather
                // than null.
                DiModelFacade.Instance.Initialize();
                var loaded = DiModelFacade.Instance.GetDownloadData("user-1");
                Assert.Equal("20240102/07", loaded.LastDateTime);
                Assert.Equal(new[] { "c1", "c2" }, loaded.ContentIds);
                Assert.Empty(DiModelFacade.Instance.GetDownloadData("user-2").ContentIds);
            }
            finally
            {
                // DiModelFacade.Instance is shared across tests, so the handler is removed even
                // when an assertion fails.
                DiModelFacade.Instance.NotifyMessageId -= handler;
            }
        }

        [Fact]
        public void DownloadOptionLoadsTheSettingsXmlOrFallsBackToTheDefaults()
        {
            File.Delete(DiApplicationConstants.DownloadSettingFilePath);
            var defaults = DiDownloadOption.Load();
            // The default parent folder ends in "Transferred" and is created by Load itself.
            Assert.EndsWith("Transferred", defaults.ParentFolder);
            Assert.True(Directory.Exists(defaults.ParentFolder));
            Assert.Equal(DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd, defaults.ChildForler);
            Assert.True(defaults.CreateSubFolderIsChecked);
            Assert.True(defaults.DownloadMetadataIsChecked);

            Directory.CreateDirectory(DiApplicationConstants.DownloadDataOutputFolder);
            // Each setting is a data element named by its attribute. The test expects lowercase
            // "true" to leave CreateSubFolderIsChecked false, while "True" is read as true.
            new XDocument(new XElement("root", new XElement("section",
                new XElement("data", new XAttribute("name", "ParentFolder"), "/photos"),
                new XElement("data", new XAttribute("name", "ChildForler"), "yyyy_MM"),
                new XElement("data", new XAttribute("name", "CreateSubFolderIsChecked"), "true"),
                new XElement("data", new XAttribute("name", "DownloadMetadataIsChecked"), "True"))))
                .Save(DiApplicationConstants.DownloadSettingFilePath);
            try
            {
                var option = DiDownloadOption.Load();
                Assert.Equal("/photos", option.ParentFolder);
                Assert.Equal(DiApplicationConstants.DiSaveSubfolderType.yyyy_MM, option.ChildForler);
                Assert.False(option.CreateSubFolderIsChecked);
                Assert.True(option.DownloadMetadataIsChecked);
                // The test expects /photos to be reported as not accessible.
                Assert.Equal(DiApplicationConstants.DiProcessingResult.TransFolderNotAccess, option.VerifyDownloadOption());
            }
            finally
            {
                File.Delete(DiApplicationConstants.DownloadSettingFilePath);
            }
        }

        [Fact]
        public void SubFolderFollowsTheChosenLayout()
        {
            var date = new DateTime(2024, 1, 2, 23, 0, 0).ToInvariantCulture();
            // Each layout nests year, month and day folders in the order its name gives, so for 2
            // January 2024 yyyy_MM_yyyyMMdd becomes 2024/01/20240102. None gives an empty path,
            // meaning no subfolder.
            Assert.Equal("20240102", DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd.ToFolderPath(date));
            Assert.Equal(Path.Combine("2024", "01"), DiApplicationConstants.DiSaveSubfolderType.yyyy_MM.ToFolderPath(date));
            Assert.Equal(Path.Combine("2024", "20240102"), DiApplicationConstants.DiSaveSubfolderType.yyyy_yyyyMMdd.ToFolderPath(date));
            Assert.Equal(Path.Combine("2024", "01", "20240102"), DiApplicationConstants.DiSaveSubfolderType.yyyy_MM_yyyyMMdd.ToFolderPath(date));
            Assert.Equal(string.Empty, DiApplicationConstants.DiSaveSubfolderType.None.ToFolderPath(date));
        }

        [Fact]
        public void SecondInstanceHandsItsLinkToTheFirst()
        {
            var received = new List<string>();
            // The instance built with true listens and the one built with false sends. Both are
            // disposed before the assertion, so nothing else can arrive afterwards.
            using (var listener = new DiIpcMessageSender<string>(true))
            using (var sender = new DiIpcMessageSender<string>(false))
            {
                // The handler may run on another thread, so the list is locked while it is added
                // to.
                listener.MessageReceived += (s, e) => { lock (received) { received.Add(e.Message); } };
                sender.SendMessage("peltavia://signin?idToken=a.b.c");
                // The test polls up to 5 seconds, because delivery is not finished when
                // SendMessage returns.
                for (var i = 0; i < 50 && received.Count == 0; i++)
                {
                    Thread.Sleep(100);
                }
            }

            Assert.Equal(new[] { "peltavia://signin?idToken=a.b.c" }, received);
        }

        [Fact]
        public void LogIsWrittenOnlyWhileInitialized()
        {
            // The writes before Initialize and after Terminate must leave no line. Single then
            // finds only the Error entry, whose newline is written as a space between
            // tab-separated fields.
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.Start, "log-test");
            DiLogUtility.Initialize();
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.Error, "log-test\nsecond line", false);
            DiLogUtility.Terminate();
            DiLogUtility.WriteLog(DiLogUtility.LogCategory.End, "log-test");

            var line = Directory.GetFiles(DiLogUtility.LogFolder).SelectMany(File.ReadAllLines).Single(x => x.Contains("log-test"));
            Assert.Contains("\tError\tNG\tlog-test second line", line);
        }
    }
}
