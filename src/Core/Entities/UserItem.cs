/*
 * Plain property holder for a user record with no behavior: ids, sort order, email, password,
 * verification key, registration date, names and a pending-service flag.
 */
namespace ValnoVo.Core.Entities;

public class UserItem
{
    public int Id { get; set; }
    public int ParentId { get; set; }
    public int Sort { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string VerificationKey { get; set; }
    public DateTime DateRegistration { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string MiddleName { get; set; }
    public bool IsServicePending { get; set; }
}
