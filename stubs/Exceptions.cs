// Stand-in for the maker's Galralin framework (not served by any registry): the exceptions that
// the web part turns into status codes (see GalralinExceptionFilter).
using System;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Galralin
{
    /// <summary>A message meant for the caller; answered with 400.</summary>
    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string message, string? code, string? details, Exception? innerException, LogLevel logLevel)
            : base(message, innerException)
        {
        }
    }
}

namespace Ixtetor.Galralin.Authorization
{
    /// <summary>Answered with 403.</summary>
    public class GalralinAuthorizationException : Exception
    {
        public GalralinAuthorizationException(string message) : base(message)
        {
        }
    }
}

namespace Ixtetor.Galralin.Domain.Entities
{
    /// <summary>Thrown when a repository finds no row for the key; answered with 404.</summary>
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Type entityType, object? id)
            : base($"There is no {entityType.Name} with the key {id}.")
        {
        }
    }
}
