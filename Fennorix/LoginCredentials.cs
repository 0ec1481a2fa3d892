using Newtonsoft.Json;

namespace Fennorix
{
    /// <summary>
    /// The body of a registration: {"name","username","password"}.
    /// </summary>
    public class LoginCredentials<T1, T2, T3>
    {
        public LoginCredentials(T1 name, T2 username, T3 password)
        {
            this.name = name;
            this.username = username;
            this.password = password;
        }

        [JsonProperty("name")]
        public T1 name { get; }
        [JsonProperty("username")]
        public T2 username { get; }
        [JsonProperty("password")]
        public T3 password { get; }
    }
}
