/*
 * Tests QRCodeEncoder's setters by recording the PropertyName of each PropertyChanged event into a
 * list and comparing the list after each assignment. The first test checks that a new TempFolder
 * is created and announced, and that a path under an existing file leaves the old folder with no
 * event. The second checks that assigning the same TextToEncode again raises nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace QRCodeEncoder.Tests
{
    public class QRCodeEncoderTests
    {
        private static List<string> RecordChanges(QRCodeEncoder encoder)
        {
            var changes = new List<string>();
            encoder.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            return changes;
        }

        [Fact]
        public void TempFolderIsCreatedWhenSetAndKeptWhenItCannotBe()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var encoder = new QRCodeEncoder();
            var changes = RecordChanges(encoder);
            try
            {
                string folder = Path.Combine(root, "codes");
                encoder.TempFolder = folder;
                Assert.True(Directory.Exists(folder));
                Assert.Equal(folder, encoder.TempFolder);
                Assert.Equal(new[] { "TempFolder" }, changes);

                string file = Path.Combine(root, "file");
                // With a plain file at this path, no folder can be created beneath it, so the next
                // assignment cannot succeed.
                File.WriteAllText(file, "");
                changes.Clear();
                encoder.TempFolder = Path.Combine(file, "codes");
                Assert.Equal(folder, encoder.TempFolder);
                Assert.Empty(changes);
            }
            finally
            {
                // Recursive delete removes both the created folder and the file, even after a
                // failed assertion.
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TextToEncodeAnnouncesOnlyANewText()
        {
            var encoder = new QRCodeEncoder();
            var changes = RecordChanges(encoder);

            encoder.TextToEncode = "hello";
            Assert.Equal("hello", encoder.TextToEncode);
            Assert.Equal(new[] { "TextToEncode" }, changes);

            changes.Clear();
            encoder.TextToEncode = "hello";
            Assert.Empty(changes);
        }
    }
}
