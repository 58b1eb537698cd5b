namespace Garvora.Business.Staff;

// Единичный исход процедуры; поля Err лежат сырыми.
public abstract record StaffResult<T>
{
    /// <summary>
    /// The private constructor lets only the nested Ok and Err derive, so a false IsOk always means
    /// Err.
    /// </summary>
    private StaffResult()
    {
    }

    public sealed record Ok(T Value) : StaffResult<T>;

    public sealed record Err(string Code, int Status = 0, bool Attachable = false, int Limit = 0) : StaffResult<T>;

    public bool IsOk => this is Ok;
}
