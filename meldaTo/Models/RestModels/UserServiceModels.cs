using System;
using System.Collections.Generic;

namespace meldaTo.Models.RestModels.UserService
{
    // The user (identity) service's account. Id is the user's UUID as a string (the app parses it).
    public class UserModel
    {
        /// <summary>
        /// This must be a Guid string: Journal passes it to Guid.Parse, which throws on anything
        /// else.
        /// </summary>
        public string Id { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string Email { get; set; }
        public bool EmailConfirmed { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserName { get; set; }
    }

    public class RegisterModel
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Password { get; set; }
        public bool NeedEmailConfirmation { get; set; }
        public string NameIdentifier { get; set; }
        public string Source { get; set; }
    }

    // ASP.NET Identity's IdentityResult as JSON: { "succeeded": .., "errors": [ { "code", "description" } ] }.
    public class RegisterResponse
    {
        /// <summary>
        /// The lowercase names mirror the JSON keys. When succeeded is false, errors holds the
        /// reasons as code and description pairs.
        /// </summary>
        public bool succeeded { get; set; }
        public List<RegisterError> errors { get; set; }
    }

    public class RegisterError
    {
        public string code { get; set; }
        public string description { get; set; }
    }
}
