/*
 * Shows a fixed-size progress dialog fed through msgQueue, a ConcurrentQueue that callers on any
 * thread can enqueue into. A 200 ms WinForms timer drains the queue on the UI thread, counting
 * each message as one finished item on the progress bar and showing the latest text.
 * CloseWithDelay only sets a flag, so the form closes on the next tick, after remaining messages
 * are shown.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace DbMigrate
{
    public partial class WaitingForm : Form
    {
        int _finishedCount;
        int _totalCount;
        bool _quitting;

        public ConcurrentQueue<string> msgQueue = new ConcurrentQueue<string>();

        public WaitingForm()
        {
            InitializeComponent();
            _totalCount = 0;
            progressBar.Value = 0;
            progressBar.Maximum = 100;
        }

        private void WaitingForm_Load(object sender, EventArgs e)
        {

        }

        public void SetCountdown(int count)
        {
            _totalCount = count;
            progressBar.Value = 0;
            // The maximum equals the expected message count, so each dequeued message advances the
            // bar by one.
            progressBar.Maximum = _totalCount;
        }

        private void timerUpdate_Tick(object sender, EventArgs e)
        {
            string msg;
            while(msgQueue.Count>0 && msgQueue.TryDequeue(out msg))
            {
                _finishedCount++;
                // ProgressBar throws when Value exceeds Maximum, so messages beyond the countdown
                // still update the text but leave the bar full.
                if(_finishedCount<= progressBar.Maximum)
                {
                    progressBar.Value = _finishedCount;
                }
                textBoxMsg.Text = msg;
            }
            if (_quitting)
            {
                timerUpdate.Enabled = false;
                Close();
            }
        }
        public void CloseWithDelay()
        {
            _quitting = true;
        }
    }
}
