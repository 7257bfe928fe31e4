using System.Text;

namespace Jaw.Core.Identity;

// A device's own, purely local address book of pet names. It classifies a newly-learned identity as
// already known, as a lookalike of a pet name already in the book under a different key, or as
// unknown, so name impersonation can be spotted.
public sealed class ContactBook
{
    private readonly Dictionary<UserId, Contact> _contacts = new();

    public IReadOnlyCollection<Contact> All => _contacts.Values;

    public Contact Add(UserId id, string petName, DateTimeOffset addedAt)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(petName);
        // Adding an id that is already present returns the stored contact unchanged, and the new
        // pet name and time are dropped.
        if (_contacts.TryGetValue(id, out var existing))
        {
            return existing;
        }

        var contact = new Contact(id, petName, Verified: false, addedAt);
        _contacts[id] = contact;
        return contact;
    }

    public bool TryGet(UserId id, out Contact contact) => _contacts.TryGetValue(id, out contact!);

    public void MarkVerified(UserId id)
    {
        if (_contacts.TryGetValue(id, out var contact))
        {
            _contacts[id] = contact with { Verified = true };
        }
    }

    public ContactMatch Classify(UserId id, string displayName)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(displayName);

        // The exact-key check comes first, so a contact's own name is never flagged as a lookalike
        // of itself.
        if (_contacts.ContainsKey(id))
        {
            return ContactMatch.Known;
        }

        var folded = Fold(displayName);
        // A name that folds to empty, such as all whitespace, is never a lookalike. Any other
        // match against a pet name under a different key is.
        return folded.Length > 0 && _contacts.Values.Any(c => Fold(c.PetName) == folded)
            ? ContactMatch.Lookalike
            : ContactMatch.Unknown;
    }

    public bool TryApplySuccession(IdentitySuccession succession)
    {
        ArgumentNullException.ThrowIfNull(succession);
        // Refused unless the succession verifies, the old id is in the book and the new id is not,
        // so an existing entry is never overwritten.
        if (!succession.Verify() || !_contacts.TryGetValue(succession.OldId, out var contact) || _contacts.ContainsKey(succession.NewId))
        {
            return false;
        }

        _contacts.Remove(succession.OldId);
        // The pet name carries over, but verification resets because the new key has not been
        // checked.
        _contacts[succession.NewId] = contact with { Id = succession.NewId, Verified = false };
        return true;
    }

    // Unicode compatibility normalisation, upper-casing and whitespace removal, so names that differ
    // only in those respects compare equal.
    private static string Fold(string name)
    {
        // FormKC maps compatibility forms, such as fullwidth letters, to their ordinary letters
        // before upper-casing.
        var normalised = name.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        return new string(normalised.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }
}
