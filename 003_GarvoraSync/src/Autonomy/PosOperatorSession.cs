/*
 * Bundles who is operating the till with the documents that authorize them. PosOperator is a
 * roster-style entry with no credentials. PosOperatorSession holds the signing chain and the
 * grants of the operator signed in now.
 */
namespace Garvora.Sync.Autonomy;

public sealed record PosOperator(Person Person, string Name, string RoleId, bool PinReady,
    bool Local, bool CanDelegate);

public sealed class PosOperatorSession
{
    internal PosOperatorSession(Person person, string name, string roleId, AuthorChain author,
        Grant grant, Grant root, long startedAtMs)
    {
        Person = person;
        Name = name;
        RoleId = roleId;
        Author = author;
        Grant = grant;
        Root = root;
        StartedAtMs = startedAtMs;
    }

    public Person Person { get; }
    public string Name { get; }
    public string RoleId { get; }
    public AuthorChain Author { get; }
    public Grant Grant { get; }
    public Grant Root { get; }
    public long StartedAtMs { get; }

    /// <summary>
    /// There is no delegation when the author chain is local. Otherwise it comes from the root
    /// grant, not from the leaf grant.
    /// </summary>
    public Delegation? Delegation => Author.IsLocal ? null : Root.Delegation;
    public string PersonKey => Person.Key;
    /// <summary>
    /// A local staff person with Id "abc" yields "local:abc". Every other kind uses its Id
    /// unchanged.
    /// </summary>
    public string JournalSub => Person.Kind == "localStaff" ? "local:" + Person.Id : Person.Id;
}
