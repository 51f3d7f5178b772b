/*
 * Exposes the power catalog as a read-only list of entries.
 */
using System.Collections.Generic;

namespace Calbemex;

public interface IPowerCatalog
{
    IReadOnlyList<PowerCatalogEntry> Entries { get; }
}
