using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;
