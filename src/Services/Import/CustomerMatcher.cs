using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Résout un libellé de client d'un fichier vers un client existant, ou vers
/// un client à créer. Un client créé une fois est retrouvé par les lignes
/// suivantes du même fichier, sans être créé de nouveau.
/// </summary>
public sealed class CustomerMatcher
{
    private readonly Dictionary<string, List<Entry>> _byName =
        new(StringComparer.Ordinal);
    private readonly List<NewCustomer> _created;

    public CustomerMatcher(IEnumerable<Customer> customers,
        List<NewCustomer> created)
    {
        // The caller's list is kept, not copied: Resolve appends each new customer to it.
        _created = created;
        // Ordering by Id makes list[0] in each name bucket the lowest Id, so a match without a
        // phone is the same on every run.
        foreach (var customer in customers.OrderBy(c => c.Id))
        {
            Add(new Entry($"id:{customer.Id}", customer.Nom,
                ImportText.Phone(customer.Telephone)));
        }
    }

    private void Add(Entry entry)
    {
        var key = ImportApply.NameKey(entry.Name);
        if (!_byName.TryGetValue(key, out var list))
        {
            // The name key groups homonyms, with Ordinal comparison on the normalised key.
            _byName[key] = list = [];
        }

        list.Add(entry);
    }

    /// Un client au moins porte déjà ce nom.
    public bool HasHomonym(string name)
    {
        return _byName.ContainsKey(ImportApply.NameKey(name));
    }

    public string Find(string name, string telephone)
    {
        if (!_byName.TryGetValue(ImportApply.NameKey(name), out var list))
        {
            return string.Empty;
        }

        var phone = ImportText.Phone(telephone);
        if (phone.Length == 0)
        {
            // Without a phone on the row, the first entry with that name wins, even if it has a
            // different phone.
            return list[0].Key;
        }

        // An exact phone match comes first, then an entry with no phone. If neither exists the
        // result is empty, and Resolve creates a homonym.
        return (list.FirstOrDefault(c => c.Phone == phone)
            ?? list.FirstOrDefault(c => c.Phone.Length == 0))?.Key
            ?? string.Empty;
    }

    public string Resolve(string name, string telephone)
    {
        var existing = Find(name, telephone);
        if (existing.Length > 0)
        {
            return existing;
        }

        // The key joins the name key and the cleaned phone, so the same name with two phones gives
        // two new customers.
        var created = new NewCustomer(
            "new:" + ImportApply.NameKey(name) + "|" + ImportText.Phone(telephone),
            name, ImportText.Clean(telephone));
        _created.Add(created);
        // Registering the new entry lets later rows of the same file find it instead of queuing it
        // again.
        Add(new Entry(created.Key, name, ImportText.Phone(telephone)));
        return created.Key;
    }

    private sealed record Entry(string Key, string Name, string Phone);
}
