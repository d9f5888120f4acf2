/*
 * Declares a handler type for text messages from a form's socket.
 */
using System;
using Lib;

namespace Launcher
{
    public delegate void GatewayMessageHandler(Guid formId, Guid socketId, String message);
}
