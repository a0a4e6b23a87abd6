/*
 * Exception describing required space on two drives. The parameterless form leaves the sizes at 0
 * and the drive names at null.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    public class NotEnoughDiscSpaceException : Exception
    {
        public NotEnoughDiscSpaceException()
        {

        }

        /// <summary>
        /// The values are stored as given; the constructor does no validation or unit conversion.
        /// </summary>
        public NotEnoughDiscSpaceException(long requiredDiscSpaceInBytes, string currentDrive, long requiredDiscSpaceSecondDrive, string secondDrive)
        {
            RequiredDiscSpaceInBytes = requiredDiscSpaceInBytes;
            CurrentDrive = currentDrive;
            RequiredDiscSpaceSecondDrive = requiredDiscSpaceSecondDrive;
            SecondDrive = secondDrive;
        }

        /// <summary>
        /// The name marks this value as bytes. The second-drive value carries no unit in its name.
        /// </summary>
        public long RequiredDiscSpaceInBytes { get; private set; }
        public string CurrentDrive { get; private set; }
        public long RequiredDiscSpaceSecondDrive { get; private set; }
        public string SecondDrive { get; private set; }
    }
}
