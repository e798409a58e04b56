/*
 * A dynamic object whose members are created on first assignment and kept by name; each assignment
 * raises PropertyChanged so bound views refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;

namespace niconicoSeigaDownloader
{
    // ダウンロード一覧の1件、メンバは名前で保持し変更を通知する
    public class ItemInfo : DynamicObject, INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> members = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Reading a member that was never assigned returns false, which makes the dynamic
            // access throw a RuntimeBinderException.
            return members.TryGetValue(binder.Name, out result);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            members[binder.Name] = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(binder.Name));
            return true;
        }
    }
}
