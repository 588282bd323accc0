/*
 * Callback type that receives the object being sent, the exception, the calling command, the
 * operation name and the destination machine.
 */
using System;

namespace Melmedex.Rsm.Utilities.Communication
{
    public delegate void OnCommunicationFailure<in T>(T objectToModify, Exception ex, string callingCommand,
                                                      string operationName, string destinationMachine)
                        where T : ITransferrableData<T>;
}
