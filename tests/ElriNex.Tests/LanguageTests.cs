/*
 * Checks that the language written in the registry by StandIns.Install chooses the program's texts
 * and its language scripts. Each run's form, message boxes and Misc rows are read back through
 * StandIns. The first test also switches the install through every language and reads each
 * localized text at the offset the form reports. The second test follows the base and SP9 language
 * scripts across two runs on databases seeded differently.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElriNex.Tests
{
    [Collection("program")]
    public class LanguageTests
    {
        /// <summary>
        /// Base text ids read in every language; each is added to the offset from
        /// GetSelectedLanguage, so id 104 under German's offset 100 reads resource 204.
        /// </summary>
        static readonly int[] TextIds = { 100, 101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 112, 113, 114, 115, 116, 117, 118 };
        readonly StandIns s;

        public LanguageTests(StandIns s)
        {
            this.s = s;
            // The fixture and its registry key are shared by every test in the collection, so each
            // test first resets the install to English, whatever language an earlier test left
            // behind.
            s.Install("EN");
        }

        [Fact]
        public void InstalledLanguagePicksTheTextsOfFormStatusBarAndMessages()
        {
            s.Install("DE");
            Updater run = s.Run(s.Args("German"));

            Assert.Equal("Test Product - Service Pack 9", run.Form.Text);
            Assert.Equal("Datenbankaktualisierung", StandIns.Field<Label>(run.Form, "lblStatus").Text);
            Assert.Equal("Datenbank: German", StandIns.Field<StatusBarPanel>(run.Form, "statusBarPanelDatabase").Text);
            Assert.Equal(new[] { "Die Aktualisierung wurde erfolgreich übernommen." }, run.Messages);
            Assert.Equal("DE", s.Misc("German")["LanguageUpdateSP9"]);

            // Every language has every text the program reads; an unknown language is English.
            var offsets = new List<int>();
            foreach (string language in new[] { "EN", "DE", "FR", "IT", "ES", "ZH-CN", "JA", "KO", "PT-BR", "RU", "PL", "HU", "TR", "VI", "XX" })
            {
                s.Install(language);
                string error;
                int offset = run.Form.GetSelectedLanguage(out error);
                offsets.Add(offset);
                Assert.All(TextIds, id => Assert.False(string.IsNullOrEmpty(run.Form.LoadResourceText(id + offset)), language + " " + id));
            }
            // Expected offsets are 0, 100, and so on up to 1300, for the fourteen known languages
            // in loop order, then 0 again for XX.
            Assert.Equal(Enumerable.Range(0, 14).Select(i => i * 100).Concat(new[] { 0 }), offsets);
        }

        [Fact]
        public void BaseLanguageScriptRunsOnceThenTheSP9Script()
        {
            s.Install("RU");
            Updater run = s.Run(s.Args("Russian"));

            Assert.Equal(new[] { "Обновление успешно применено." }, run.Messages);
            Assert.Equal("RU", s.Misc("Russian")["LanguageUpdate"]);
            Assert.Equal("RU", s.Misc("Russian")["LanguageUpdateSP9"]);

            // Marked as done already, the base script is not looked for; a missing SP9 script is reported.
            run = s.Run(s.Args("RussianAgain"), folder =>
            {
                // The RussianAgain seed in StandIns already holds LanguageUpdate = RU, so deleting
                // the base script must not matter. Deleting the SP9 script produces the not-found
                // line.
                File.Delete(Path.Combine(folder, "SQLQueryForRussian.sql"));
                File.Delete(Path.Combine(folder, "SQLQueryForRussianSP9.sql"));
            });

            Assert.Equal(new[] { "Не найдено: SQLQueryForRussianSP9.sql\nОбновление не применено." }, run.Messages);

            // A Vietnamese install runs its base script and its SP9 script as well.
            s.Install("VI");
            Assert.Equal(new[] { "Bản cập nhật đã được áp dụng thành công." }, s.Run(s.Args("Vietnamese")).Messages);
            Assert.Equal("VI", s.Misc("Vietnamese")["LanguageUpdate"]);
            Assert.Equal("VI", s.Misc("Vietnamese")["LanguageUpdateSP9"]);
        }
    }
}
