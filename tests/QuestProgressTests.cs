/*
 * Checks the quest progress record without a scene: encoding, decoding, migration of version 1
 * records, rejection of states the quest cannot reach, and reconciliation with the game's own
 * quest flag.
 */
using System;
using WindTotem;
using Xunit;

// The engine stand-in is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindTotem.Tests
{
    public class QuestProgressTests
    {
        [Fact]
        public void EncodesVersion2AndMigratesVersion1()
        {
            var progress = new QuestProgress();
            // Accept, Visit and Complete each succeed in order, taking stage 0 to 3; the text then
            // reads version 2, stage 3, crate 7, reward 9.
            Assert.True(progress.Accept(7) && progress.Visit(7) && progress.Complete(7, 9));
            Assert.Equal("2|3|7|9", progress.Encode());
            var decoded = QuestProgress.Decode("2|2|7|0");
            Assert.Equal((2, 7, 0), (decoded.Stage, decoded.CrateId, decoded.RewardId));
            // A version 1 record at stage 2 with a reward decodes as stage 3; one at stage 0 stays
            // 0.
            var migrated = QuestProgress.Decode("1|2|7|9");
            Assert.Equal((3, 7, 9), (migrated.Stage, migrated.CrateId, migrated.RewardId));
            Assert.Equal(0, QuestProgress.Decode("1|0|0|0").Stage);
        }

        [Theory]
        [InlineData("2|0|5|0")]
        [InlineData("2|1|0|0")]
        [InlineData("2|2|5|9")]
        [InlineData("2|3|5|0")]
        [InlineData("1|3|5|9")]
        [InlineData("3|0|0|0")]
        [InlineData("2|1|5")]
        public void DecodeRejectsStatesTheQuestCannotReach(string data)
        {
            Assert.Throws<FormatException>(() => QuestProgress.Decode(data));
        }

        [Fact]
        public void ReconcileRefusesVanillaFlagsThatContradictModData()
        {
            // A vanilla flag of -5 matches only a stage 3 record and 0 only an empty one; other
            // pairs throw.
            Assert.Throws<FormatException>(() => QuestProgress.Reconcile(null, -1));
            Assert.Throws<FormatException>(() => QuestProgress.Reconcile("2|2|7|0", -5));
            Assert.Equal(3, QuestProgress.Reconcile("2|3|7|9", -5).Stage);
            Assert.Equal(0, QuestProgress.Reconcile(null, 0).Stage);
        }
    }
}
