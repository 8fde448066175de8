/*
 * Holds the mutable state of one Hubaroc WebSocket session and raises PropertyChanged whenever any
 * member is assigned. That state is the socket, its cancellation source, the send lock, the
 * project-data acknowledgement signal, the Revit UI application, a counter and two helper objects.
 * HubarocWebSocketManager reads and replaces these members. ConnectWebSocket installs a fresh
 * socket and cancellation source and sets BendingActionNos to 0. EstablishConnection installs a
 * new acknowledgement source, and senders hold WsSendLock around their messages.
 */
using System.Net.WebSockets;
using System.Threading;
using Autodesk.Revit.UI;
using RevitPlugin.commands;
using ClientWebSocket = System.Net.WebSockets.ClientWebSocket;
using RevitPlugin.UI.Views.Samroc.components;
using RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static Run.GlobalData;
using MessageBox = System.Windows.Forms.MessageBox;
using RevitPlugin.UI.Views.Samroc.helpers;

namespace RevitPlugin.UI.Views.Samroc.helpers
{
    public class HubarocSessionManager : INotifyPropertyChanged
    {
        private ClientWebSocket _ws;
        /// <summary>
        /// The initial source is replaced at the start of every EstablishConnection call, so code
        /// awaiting the acknowledgement must read the property after that replacement.
        /// </summary>
        private TaskCompletionSource<bool> _projDataAckTcs = new TaskCompletionSource<bool>();
        /// <summary>
        /// Initial count 1 and maximum 1 admit a single holder at a time; the WebSocket senders use
        /// it so their messages do not overlap.
        /// </summary>
        private SemaphoreSlim _wsSendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null until ConnectWebSocket creates one; cancelling it stops every receive or send that
        /// was given its token.
        /// </summary>
        private CancellationTokenSource _wsCts;
        private UIApplication _uiApplication;
        private int _bendingActionNos = 0;
        private Debouncer _debouncer = new Debouncer();
        private HubarocTree _hubarocTree;


        public ClientWebSocket Ws
        {
            get => _ws;
            set
            {
                _ws = value;
                OnPropertyChanged(nameof(Ws));
            }
        }

        public TaskCompletionSource<bool> ProjDataAckTcs
        {
            get => _projDataAckTcs;
            set
            {
                _projDataAckTcs = value;
                OnPropertyChanged(nameof(ProjDataAckTcs));
            }
        }

        public SemaphoreSlim WsSendLock
        {
            get => _wsSendLock;
            set
            {
                _wsSendLock = value;
                OnPropertyChanged(nameof(WsSendLock));
            }
        }

        public CancellationTokenSource WsCts
        {
            get => _wsCts;
            set
            {
                _wsCts = value;
                OnPropertyChanged(nameof(WsCts));
            }
        }

        public UIApplication UiApplication
        {
            get => _uiApplication;
            set
            {
                _uiApplication = value;
                OnPropertyChanged(nameof(UiApplication));
            }
        }

        

        public int BendingActionNos
        {
            get => _bendingActionNos;
            set
            {
                _bendingActionNos = value;
                OnPropertyChanged(nameof(BendingActionNos));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on every assignment, even when the new value equals the old one.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public Debouncer Debouncer
        {
            get => _debouncer;
            set
            {
                _debouncer = value;
                OnPropertyChanged(nameof(Debouncer));
            }
        }
        
        public HubarocTree HubarocTree 
        { 
            get => _hubarocTree;
            set
            {
                _hubarocTree = value;
                OnPropertyChanged(nameof(HubarocTree));
            }
        }
    }

}
