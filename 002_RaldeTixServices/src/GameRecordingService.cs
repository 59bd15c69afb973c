using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;
