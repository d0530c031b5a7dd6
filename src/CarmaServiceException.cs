using System;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// Ошибка, о которой сообщил сервис КАРМА или которая возникла при обращении к нему.
    /// </summary>
    public class CarmaServiceException : Exception
    {
        public CarmaServiceException(string message) : base(message)
        {
        }

        public CarmaServiceException(string action, string message, Exception inner)
            : base($"Не удалось {action}: {message}", inner)
        {
        }
    }
}
