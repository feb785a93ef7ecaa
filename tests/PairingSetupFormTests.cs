using System.IO;
using System.Linq;
using System.Windows.Forms;
using OrbitaBell;
using Xunit;

namespace OrbitaBell.Tests
{
    public class PairingSetupFormTests
    {
        private static readonly string PendingPairPath = Path.Combine(Program.ProgramDataDir, "pending_pair.json");

        private static void DeletePendingPair()
        {
            if (File.Exists(PendingPairPath)) File.Delete(PendingPairPath);
        }

        // Types the code into the window as RunSetup opens it and clicks its button.
        private static void Pair(string code)
        {
            using (var form = new PairingSetupForm("http://127.0.0.1:8000"))
            {
                form.Show();
                form.Controls.OfType<TextBox>().Single().Text = code;
                form.Controls.OfType<Button>().Single().PerformClick();
                Application.DoEvents();
                form.Close();
            }
        }

        [Fact]
        public void TypedCodeIsLeftForTheServiceToClaim()
        {
            DeletePendingPair();
            try
            {
                Pair("4321");
                Assert.Equal("4321", Program.ExtractJsonString(File.ReadAllText(PendingPairPath), "code"));
            }
            finally { DeletePendingPair(); }
        }

        [Fact]
        public void EmptyCodeWritesNothing()
        {
            DeletePendingPair();
            Pair("   ");
            Assert.False(File.Exists(PendingPairPath));
        }
    }
}
