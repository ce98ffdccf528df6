using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;

namespace Scenes
{
    /// <summary>
    /// Record equality compares Preguntas by list reference, not by item contents.
    /// </summary>
    internal sealed record LevelData(string Clave, string Saludo, IReadOnlyList<global::Tema.Question> Preguntas, bool ConDelantal);
}
