/*
 * Wraps PlayFab Economy calls for catalog search, single-item lookup and purchases, routing each
 * request through PlayFabCallPolicy.ExecuteAsync with a label and the session's AuthContext. Store
 * searches first turn a store's friendly id into its catalog id through GetItemAsync and keep that
 * id in a per-instance cache. Failed calls log a Godot warning and return an empty list, null or a
 * failed PurchaseResult instead of throwing. Only the argument checks in GetItemAsync and
 * PurchaseAsync throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using PlayFab;
using PlayFab.EconomyModels;

namespace Calbemex;

public class CatalogService
{
    private readonly PlayFabSessionStore _session;
    /// <summary>
    /// Maps a store friendly id to its resolved catalog id. Only non-empty ids are stored, so a
    /// failed resolution is attempted again on the next search for that store.
    /// </summary>
    private readonly Dictionary<string, string> _storeIdCache = new();

    public CatalogService(PlayFabSessionStore session)
    {
        _session = session;
    }

    public async Task<StoreSearchResult> SearchStoreAsync(string storeFriendlyId, int count = 50)
    {
        // On a cache miss a failed resolution leaves storeId as "", and the search below still
        // runs.
        if (!_storeIdCache.TryGetValue(storeFriendlyId, out var storeId))
        {
            storeId = await ResolveStoreIdAsync(storeFriendlyId) ?? "";
            if (!string.IsNullOrEmpty(storeId))
            {
                _storeIdCache[storeFriendlyId] = storeId;
            }
        }

        // The search addresses the store by friendly id, not by the resolved id. The resolved id
        // is only handed back in StoreSearchResult, so callers can pass it to PurchaseAsync.
        var result = await PlayFabCallPolicy.ExecuteAsync(
            () => PlayFabEconomyAPI.SearchItemsAsync(new SearchItemsRequest
            {
                Count = count,
                Store = new StoreReference
                {
                    AlternateId = new CatalogAlternateId
                    {
                        Type = "FriendlyId",
                        Value = storeFriendlyId
                    }
                },
                AuthenticationContext = _session.AuthContext
            }),
            $"SearchItems:store={storeFriendlyId}");

        if (result.Error != null)
        {
            GD.PushWarning($"SearchItems({storeFriendlyId}) failed: {result.Error.ErrorMessage}");
            return new StoreSearchResult(storeId, Array.Empty<CatalogItem>());
        }

        // A null Items collection from the service becomes an empty list, so callers never receive
        // null items.
        var items = result.Result.Items?.ToList() ?? new List<CatalogItem>();
        return new StoreSearchResult(storeId, items);
    }

    /// Search items without specifying a store, using a PlayFab filter.
    public async Task<IReadOnlyList<CatalogItem>> SearchAsync(string filter = null, int count = 50)
    {
        var result = await PlayFabCallPolicy.ExecuteAsync(
            () => PlayFabEconomyAPI.SearchItemsAsync(new SearchItemsRequest
            {
                Count = count,
                Filter = filter,
                AuthenticationContext = _session.AuthContext
            }),
            $"SearchItems:filter={filter}");

        if (result.Error != null)
        {
            GD.PushWarning($"SearchItems(filter={filter}) failed: {result.Error.ErrorMessage}");
            return Array.Empty<CatalogItem>();
        }
        return result.Result.Items?.ToList() ?? new List<CatalogItem>();
    }

    public async Task<CatalogItem> GetItemAsync(string id = null, string friendlyId = null)
    {
        // When both are given, both Id and AlternateId go into the request.
        if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(friendlyId))
        {
            // Called with neither argument, this throws before any network call.
            throw new ArgumentException("Provide either id or friendlyId");
        }

        var request = new GetItemRequest
        {
            Id = id,
            AlternateId = string.IsNullOrEmpty(friendlyId)
                ? null
                : new CatalogAlternateId { Type = "FriendlyId", Value = friendlyId },
            AuthenticationContext = _session.AuthContext
        };

        var result = await PlayFabCallPolicy.ExecuteAsync(
            () => PlayFabEconomyAPI.GetItemAsync(request), $"GetItem:{id ?? friendlyId}");
        if (result.Error != null)
        {
            GD.PushWarning($"GetItem failed: {result.Error.ErrorMessage}");
            // Every service error collapses to null, so callers cannot tell a missing item from a
            // failed request.
            return null;
        }
        return result.Result.Item;
    }

    public async Task<PurchaseResult> PurchaseAsync(CatalogItem item, CatalogPrice price, string storeId = null, int amount = 1)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        if (price == null) throw new ArgumentNullException(nameof(price));
        // An empty price is reported as a failed PurchaseResult without contacting the service.
        if (price.Amounts == null || price.Amounts.Count == 0)
            return new PurchaseResult(false, "Price has no currency amounts", Array.Empty<string>());

        // The request is built once, outside the lambda, so every time the policy invokes the
        // lambda it sends this same IdempotencyId. Each separate PurchaseAsync call gets a new
        // one.
        var idempotencyId = Guid.NewGuid().ToString("N");

        var request = new PurchaseInventoryItemsRequest
        {
            Item = new InventoryItemReference { Id = item.Id },
            Amount = amount,
            CollectionId = "default",
            StoreId = storeId,
            DeleteEmptyStacks = false,
            IdempotencyId = idempotencyId,
            PriceAmounts = price.Amounts.Select(a => new PurchasePriceAmount
            {
                ItemId = a.ItemId,
                Amount = a.Amount
            }).ToList(),
            AuthenticationContext = _session.AuthContext
        };

        var result = await PlayFabCallPolicy.ExecuteAsync(
            () => PlayFabEconomyAPI.PurchaseInventoryItemsAsync(request), $"PurchaseInventoryItems:{item.Id}");
        if (result.Error != null)
        {
            // The friendly message goes back to the caller, while the log keeps the raw server
            // message and error code.
            var msg = NormalizePurchaseError(result.Error);
            GD.PushWarning($"PurchaseInventoryItems failed: {result.Error.ErrorMessage} ({result.Error.Error})");
            return new PurchaseResult(false, msg, Array.Empty<string>());
        }

        var txIds = result.Result.TransactionIds?.ToList() ?? new List<string>();
        return new PurchaseResult(true, null, txIds);
    }

    private async Task<string> ResolveStoreIdAsync(string storeFriendlyId)
    {
        // The lookup is by friendly id only. A null here covers both a failed lookup and an item
        // that does not exist.
        var item = await GetItemAsync(friendlyId: storeFriendlyId);
        if (item == null) return null;
        // Only an item whose Type equals "store", ignoring case, counts as a store. Any other type
        // is logged and treated as unresolved.
        if (!string.Equals(item.Type, "store", StringComparison.OrdinalIgnoreCase))
        {
            GD.PushWarning($"Item '{storeFriendlyId}' is type '{item.Type}', expected 'store'");
            return null;
        }
        return item.Id;
    }

    /// <summary>
    /// Turns known purchase error codes, including one given as a number cast to PlayFabErrorCode,
    /// into fixed localized messages. Any other code falls back to the server's ErrorMessage, or to
    /// a generic localized message when that is null.
    /// </summary>
    private static string NormalizePurchaseError(PlayFabError err) => err.Error switch
    {
        PlayFabErrorCode.InsufficientFunds => "موجودی کافی نیست",
        PlayFabErrorCode.ItemNotFound => "این محصول دیگر در دسترس نیست",
        (PlayFabErrorCode)4015 => "پیکربندی قیمت معتبر نیست",
        _ => err.ErrorMessage ?? "خرید ناموفق بود"
    };

    /// <summary>
    /// TransactionIds is empty whenever Success is false.
    /// </summary>
    public readonly record struct PurchaseResult(bool Success, string ErrorMessage, IReadOnlyList<string> TransactionIds);
    public readonly record struct StoreSearchResult(string StoreId, IReadOnlyList<CatalogItem> Items);
}
