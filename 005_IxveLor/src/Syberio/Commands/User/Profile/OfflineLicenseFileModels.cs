#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syberio.Commands.User.Profile;
