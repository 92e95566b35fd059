using System;

/// <summary>
/// An account as it is listed under UsersAccounts.
/// </summary>
[Serializable]
public class User
{
    public string Username;

    public User(string username)
    {
        Username = username;
    }
}
