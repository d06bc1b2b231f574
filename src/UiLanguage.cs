/*
 * Translates the launcher's Turkish interface text into English. Text maps one string: exact table
 * entries are tried first, then a few prefix and suffix patterns whose variable tail is carried
 * over unchanged. An instance uses Capture to record the source string of every text element under
 * a root. Apply later rewrites those elements from the recorded strings, so English is never
 * translated a second time, and any language code other than "en_us" restores the captured
 * Turkish.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ObdeDex
{
    public sealed class UiLanguage
    {
        /// <summary>
        /// Holds each element's text as it was when Capture ran, keyed by the element itself. These
        /// elements stay referenced while the instance lives, and Apply overwrites any text set on
        /// them after capture.
        /// </summary>
        private readonly Dictionary<DependencyObject, string> originals = new Dictionary<DependencyObject, string>();
        /// <summary>
        /// Matches whole strings only, so a string that differs by one character or a trailing
        /// space falls through to the pattern rules in Text.
        /// </summary>
        private static readonly Dictionary<string,string> en = new Dictionary<string,string>{
        {"Keşfet","Explore"},{"Modpaketi","Modpack"},{"Duyurular","Announcements"},{"Ayarlar","Settings"},{"Kayıtlar","Logs"},
        {"KEŞİF ALANI","EXPLORE"},{"SANA ÖZEL","PERSONAL"},{"Dil","Language"},{"Performans profili","Performance profile"},{"Özel · mevcut ayarlar","Custom · current settings"},
        {"Düşük","Low"},{"Orta","Medium"},{"Yüksek","High"},{"Profilin önerdiği RAM'i kullan","Use recommended memory for the profile"},
        {"Seçtiğin profil, oyun başlamadan önce uygulanır. Kişisel tuş, ses ve dünya ayarların korunur.","Applies before the game starts. Personal key bindings, sound settings and worlds are preserved."},
        {"Oyun başlayınca başlatıcı arka plana geçer; oyun kapandığında geri açılır.","The launcher hides when the game starts and returns when it closes."},
        {"Modpaketi keşfi   ↗","Explore the modpack   ↗"},{"SUNUCU","SERVER"},{"PAKET DURUMU","PACK STATUS"},
        {"Topluluktan haberler","Community news"},{"Tüm duyurular   →","All announcements   →"},{"Yeni hikâyeler yakında burada.","New stories are coming soon."},{"Duyurular, etkinlikler ve sürüm notları tek bir yerde.","Announcements, events and release notes in one place."},
        {"Maceranın temeli.","The foundation of your adventure."},{"Paket dosyalarını doğrula, güncellemeleri takip et. Dünyaların ve kişisel ayarların korunur.","Verify pack files and follow updates. Your worlds and personal settings are preserved."},
        {"Paketi indir / güncelle","Download / update pack"},{"Dosyaları doğrula","Verify files"},{"Önceki pakete dön","Restore previous pack"},
        {"Topluluğun nabzı.","Community pulse."},{"Duyurular, etkinlikler, bakımlar ve sürüm notları.","Announcements, events, maintenance and release notes."},
        {"Tam sana göre.","Make it yours."},{"Oyun ve başlatıcı tercihlerini buradan düzenle.","Manage your game and launcher preferences here."},
        {"Oyun belleği","Game memory"},{"Modpaketi için ayıracağın bellek. Bilgisayarına ve paketin ihtiyacına göre seç.","Choose game memory for your computer and modpack."},
        {"Oyun klasörü","Game folder"},{"Seç","Browse"},{"Boş bırakıldığında Java 25 otomatik hazırlanır.","Java 25 is prepared automatically when left blank."},
        {"Güncellemeleri otomatik indir (yeni yayınlar 5 saniyede algılanır)","Download updates automatically (checks new releases every 5 seconds)"},
        {"Pencereyi kapatınca sistem tepsisinde çalışmaya devam et","Keep running in the system tray after closing the window"},{"Ayarları kaydet","Save settings"},
        {"Neler oluyor?","What is happening?"},{"Başlatıcı ve oyun kayıtları. Hesap anahtarları kayıtlardan gizlenir.","Launcher and game logs. Account tokens are hidden."},{"Seçimin başlatıcıya hemen, oyuna sonraki açılışta uygulanır.","Applies to the launcher immediately and to Minecraft on its next start."},
        {"Hesabı değiştir","Change account"},{"Hesaptan çık","Sign out"},{"Microsoft hesabı","Microsoft account"},{"Microsoft hesabı bağlı","Microsoft account connected"},{"Hesabını bağla","Connect account"},{"Oyna","Play"},{"Oyunda","In game"},{"Hazırlanıyor","Preparing"},{"Henüz bir paket yüklenmedi","No modpack installed yet"},{"Maceraya hazırlan.","Prepare for your adventure."},{"Dil kaydedildi.","Language saved."},{"Dil kaydedildi; oyunda sonraki açılışta uygulanacak.","Language saved; Minecraft will use it on its next start."},
        {"Durum bilgisi yok","No server status"},{"Durum doğrulanamadı","Server status unavailable"},{"Paket bağlantısı bekleniyor","Waiting for pack connection"},{"Ayarların kaydedildi.","Settings saved."},{"Bir sonraki macerada görüşürüz.","See you on the next adventure."}};
        public static string Text(string text, string language)
        {
            // Every code except "en_us" returns the input unchanged, which is how Turkish is
            // shown, and null passes through for every language.
            if (language != "en_us" || text == null) return text;
            string value; if (en.TryGetValue(text, out value)) return value;
            // Keeps the text after the 12-character "Çevrimiçi · " prefix and translates its
            // words. The longer phrase must be replaced before "oyuncu" because it contains that
            // word, and the other order would leave it half translated.
            if (text.StartsWith("Çevrimiçi · ", StringComparison.Ordinal)) return "Online · " + text.Substring(12).Replace("oyuncu sayısı alınamadı","player count unavailable").Replace("oyuncu","players");
            if (text == "Çevrimdışı") return "Offline"; if (text == "Duruma ulaşılamıyor") return "Status unavailable";
            // The first matching prefix wins and everything after it is copied, so "İndiriliyor ·
            // 42%" becomes "Downloading · 42%". Entries that are whole messages still match when
            // extra text follows them.
            foreach (var p in new[]{Tuple.Create("Paket güncel · ","Pack up to date · "),Tuple.Create("İndiriliyor · ","Downloading · "),Tuple.Create("Hazır · oyun kapanınca uygulanacak","Ready · applies after the game closes"),Tuple.Create("Paket kaynağı tanımlanmadı","No pack source configured"),Tuple.Create("Paket kaydı kontrol edilmeli","Pack record needs attention"),Tuple.Create("Hesap kontrol ediliyor","Checking account")})
                if (text.StartsWith(p.Item1, StringComparison.Ordinal)) return p.Item2 + text.Substring(p.Item1.Length);
            // Replace changes every occurrence of the suffix, and the text before it stays
            // Turkish.
            if (text.EndsWith(" · hazırlanıyor", StringComparison.Ordinal)) return text.Replace(" · hazırlanıyor", " · preparing");
            return text;
        }
        public void Capture(DependencyObject item)
        {
            // Capture must run while elements still show their source text, because capturing
            // after an English Apply would record English as the original. Capturing an element
            // again overwrites its entry.
            var block = item as TextBlock; if (block != null) originals[item] = block.Text;
            // Only string content is recorded. Content that is itself an element is reached by the
            // recursion below, so a button holding a TextBlock is translated through that
            // TextBlock.
            var content = item as ContentControl; if (content != null && content.Content is string) originals[item] = (string)content.Content;
            // The cast skips logical children that are not elements, such as string content.
            // Elements created after Capture are not tracked.
            foreach (var child in LogicalTreeHelper.GetChildren(item)) { var dependency = child as DependencyObject; if (dependency != null) Capture(dependency); }
        }
        public void Apply(string language)
        {
            // Each element is rebuilt from its recorded original, so "en_us" followed by any other
            // code gives back exactly the captured Turkish.
            foreach (var item in originals)
            {
                var block = item.Key as TextBlock; if (block != null) block.Text = Text(item.Value, language);
                else { var content = item.Key as ContentControl; if (content != null) content.Content = Text(item.Value, language); }
            }
        }
    }
}
