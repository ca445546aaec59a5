/*
 * Pins the pure GuardRules predicates with fixed tables: which items count as tower shields, when
 * a guard may start, when the block is kept, and when the bash block is bypassed.
 */
using Xunit;

namespace ShieldTactics.Tests
{
    public class GuardRulesTests
    {
        [Fact]
        public void TowerShieldsAreTheBuiltInOnesOrTheTrimmedExtraList()
        {
            // Matching is exact and case-sensitive, and the extra list is split on commas with
            // spaces trimmed; a null list or a null name never matches.
            Assert.True(GuardRules.IsTower("ShieldWoodTower", ""));
            Assert.False(GuardRules.IsTower("ShieldWood", ""));
            Assert.True(GuardRules.IsTower("ShieldWood", "ShieldA, ShieldWood"));
            Assert.False(GuardRules.IsTower("shieldwoodtower", null));
            Assert.False(GuardRules.IsTower(null, "ShieldWood"));
        }

        [Fact]
        public void GuardStartsOnlyForAnOwnerBlockingWithMatchingGearAndPrimaryAttack()
        {
            // A guard starts only with the third argument false and the others true.
            Assert.True(GuardRules.CanStart(true, true, false, true));
            Assert.False(GuardRules.CanStart(true, true, true, true));
            Assert.False(GuardRules.CanStart(false, true, false, true));
            Assert.False(GuardRules.CanStart(true, false, false, true));
        }

        [Fact]
        public void BlockIsKeptOnlyWhileEveryConditionHolds()
        {
            // Any one condition changing from the accepted pattern drops the block.
            Assert.True(GuardRules.KeepBlock(true, false, false, true, true, true, true));
            Assert.False(GuardRules.KeepBlock(true, true, false, true, true, true, true));
            Assert.False(GuardRules.KeepBlock(true, false, true, true, true, true, true));
            Assert.False(GuardRules.KeepBlock(true, false, false, false, true, true, true));
            Assert.False(GuardRules.KeepBlock(true, false, false, true, true, true, false));
        }

        [Fact]
        public void BashBlockIsBypassedOnlyForAPrimarySpearGuardOnTheSharedButton()
        {
            // Only the pattern false, true, true, false bypasses the bash block.
            Assert.True(GuardRules.BypassBashBlock(false, true, true, false));
            Assert.False(GuardRules.BypassBashBlock(false, true, true, true));
            Assert.False(GuardRules.BypassBashBlock(false, true, false, false));
            Assert.False(GuardRules.BypassBashBlock(true, true, true, false));
        }
    }
}
