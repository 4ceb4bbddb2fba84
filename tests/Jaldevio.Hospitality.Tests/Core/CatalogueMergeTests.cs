/*
 * Checks how catalogue change-feed entries are sorted into merge actions, and how the sync cursor
 * and the hash check behave. Every case uses one shared item record.
 */
using Jaldevio.Contracts.Application;
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core.Catalogue;

namespace Jaldevio.Hospitality.Tests.Core;

public class CatalogueMergeTests
{
    static readonly CatalogueItemDto Item = new(Guid.NewGuid(), "Soda", "S", [], false, true, "each", "crate", 24, 1m, TaxClassification.Standard, "{}");

    /// <summary>
    /// Matching on the kind ignores case. Any entry that carries an item is stored whole, even a
    /// deactivate. A deactivate with no item switches the local item off, and an unknown kind with
    /// no item is ignored.
    /// </summary>
    [Theory]
    [InlineData("upsert", true, MergeAction.Store)]
    [InlineData("deactivate", true, MergeAction.Store)]
    [InlineData("DEACTIVATE", false, MergeAction.SwitchOff)]
    [InlineData("price", false, MergeAction.Ignore)]
    public void Decide(string kind, bool withItem, MergeAction expected) =>
        Assert.Equal(expected, CatalogueMerge.Decide(new CatalogueChangeDto(1, Item.ItemId, kind, withItem ? Item : null)));

    [Fact]
    public void Cursor_never_moves_back_and_only_a_full_set_is_hash_checked()
    {
        // NextSince keeps the larger of the local cursor and the response cursor: 9 stays 9, and 2
        // becomes 5. The hash can be checked only on a snapshot or on an empty change list.
        var delta = new CatalogueChangesResponse(5, false, [new CatalogueChangeDto(5, Item.ItemId, "upsert", Item)], "h");
        Assert.Equal(9, CatalogueMerge.NextSince(9, delta));
        Assert.Equal(5, CatalogueMerge.NextSince(2, delta));
        Assert.False(CatalogueMerge.CanVerifyHash(delta));
        Assert.True(CatalogueMerge.CanVerifyHash(delta with { Snapshot = true }));
        Assert.True(CatalogueMerge.CanVerifyHash(delta with { Changes = [] }));
    }
}
