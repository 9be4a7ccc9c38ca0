using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalleVia.UI;

/// <summary>Foto anexada a uma mensagem do usuario (pre-visualizacao + conteudo).</summary>
public sealed record FeedbackPhotoItem(BitmapSource Preview, byte[] Content, string FileName, string Description);

/// <summary>Uma mensagem ja enviada (bug/sugestao + texto + resposta do dev).</summary>
public sealed record FeedbackRow(string KindLabel, string StatusLabel, Brush StatusBackground,
    string When, string Text, bool HasReply, string ReplyTitle, string Reply);
