/*
 * Declares one generic call that takes a console app method and optional message data, and returns
 * message data of the type the caller asks for.
 */
using Data.Abstractions;
using Data.Enums;

namespace Get.Front.SamplePlugin.Abstractions;

public interface IConsoleAppHandler
{
    V LaunchConsoleAppUpdater<V>(ConsoleAppMethod method, IConsoleAppMessageData obj = null) 
        where V : IConsoleAppMessageData;
}
