using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Login was asked while a user is already logged in on the business core.
    /// </summary>
    [Serializable]
    public class EUserAlreadyLogin : Exception
    {
        public EUserAlreadyLogin()
            : base("A user is already logged in; log out first.")
        {
        }
    }

    /// <summary>
    /// A save would break a restriction of the licence (e.g. a count limit); the message tells which.
    /// </summary>
    [Serializable]
    public class ERestrictionExceeded : Exception
    {
        public ERestrictionExceeded(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The session to connect does not exist or was logged out.
    /// </summary>
    [Serializable]
    public class ESessionDeactivated : Exception
    {
        public ESessionDeactivated(int idSession)
            : base("Session " + idSession + " is not active.")
        {
            IDSession = idSession;
        }

        public int IDSession { get; private set; }
    }

    /// <summary>
    /// A layout profile has neither a default language nor any enabled language.
    /// </summary>
    [Serializable]
    public class ENoLanguageForProfile : Exception
    {
        public ENoLanguageForProfile()
            : base("The profile has no language.")
        {
        }
    }

    /// <summary>
    /// A posted form needs an anti-forgery token and carried none.
    /// </summary>
    [Serializable]
    public class EAntiForgeryTokenMissing : Exception
    {
        public EAntiForgeryTokenMissing()
            : base("The anti-forgery token is missing.")
        {
        }
    }

    /// <summary>
    /// The posted anti-forgery token does not match its cookie.
    /// </summary>
    [Serializable]
    public class EAntiForgeryTokenCheckMismatch : Exception
    {
        public EAntiForgeryTokenCheckMismatch()
            : base("The anti-forgery token does not match.")
        {
        }
    }

    /// <summary>
    /// A required entry of a form is empty.
    /// </summary>
    [Serializable]
    public class EMissingEntry : Exception
    {
        public EMissingEntry()
            : base("A required entry is missing.")
        {
        }
    }

    /// <summary>
    /// An entry of a form has an invalid value.
    /// </summary>
    [Serializable]
    public class ENotValidEntry : Exception
    {
        public ENotValidEntry()
            : base("An entry is not valid.")
        {
        }
    }

    /// <summary>
    /// The postal code does not fit the country's pattern.
    /// </summary>
    [Serializable]
    public class ENotValidZipForCountry : Exception
    {
        public ENotValidZipForCountry()
            : base("The postal code is not valid for the country.")
        {
        }
    }

    /// <summary>
    /// An object has no readable property of the requested name.
    /// </summary>
    [Serializable]
    public class EPropertyNotFound : Exception
    {
        public EPropertyNotFound()
            : base("The property was not found.")
        {
        }
    }
}
