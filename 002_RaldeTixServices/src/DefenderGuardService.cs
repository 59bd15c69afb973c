using System.Collections.Concurrent;
using System.Security.Principal;
using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;
