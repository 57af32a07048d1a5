/*
 * Runs the audio loop as a hosted service. Each source gets an RTP sender and a send buffer, and
 * each destination gets an RTP receiver and a receive buffer, all stored at the index equal to
 * that item's Id. On every timer tick, RTPTic fills the receive buffers, hands both buffer arrays
 * to every audio handler, and then sends the send buffers, all under one lock. Repository events
 * grow or shrink the arrays only at the tail. Address or port changes replace a sender or receiver
 * in place. StartAsync builds everything before ticks begin, and StopAsync tears it down so a
 * later start can rebuild it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NAudio.Wave;
using RTP;
using System.Buffers;
using System.Net;
using System.Threading.Tasks;
using PelreMex.Timers;

namespace PelreMex
{
    class AES67Service : IHostedService
    {
        AES67Config config;
        IPEndPoint sourceEndpoint;
        SourceRepository sourceRepository;
        DestinationRepository destinationRepository;
        INetworkClock networkClock;

        ITicTimer timer;


        /// <summary>
        /// Fixed at 1 ms for every stream. The tick period and the byte size of every packet buffer
        /// are both derived from it.
        /// </summary>
        static int PacketTimeMs = 1;
        /// <summary>
        /// Given to every sender as its BufferLengthMs. Receivers take theirs from the
        /// destination's BufferSize instead.
        /// </summary>
        static int BufferLengthMs = 10;
        /// <summary>
        /// Local RTP port, paired with SystemAddress to form the endpoint that every sender sends
        /// from.
        /// </summary>
        static int RTPPort = 5004;

        /// <summary>
        /// Indexed by source Id: rtpSends[i] sends sendBuffers[i]. Both arrays are pushed and
        /// popped together, so their lengths match.
        /// </summary>
        private RTPSend[] rtpSends = new RTPSend[0];
        private RTPReceive[] rtpReceives = new RTPReceive[0];
        /// <summary>
        /// Indexed by destination Id: receiveBuffers[i] is filled from rtpReceives[i] on each tick.
        /// </summary>
        private byte[][] receiveBuffers = new byte[0][];
        private byte[][] sendBuffers = new byte[0][];
        /// <summary>
        /// Guards array replacement in the event handlers against a tick that is iterating the same
        /// arrays.
        /// </summary>
        private object _bufferLock = new object();
        IEnumerable<IAudioHandler> audioHandlers;

        [ActivatorUtilitiesConstructor]
        public AES67Service(AES67Config config, SourceRepository sourceRepository, DestinationRepository destinationRepository, IEnumerable<IAudioHandler> AudioHandlers, INetworkClock networkClock, ITicTimer timer)
        {
            this.config = config;
            this.sourceRepository = sourceRepository;
            this.destinationRepository = destinationRepository;
            this.networkClock = networkClock;
            this.timer = timer;

            audioHandlers = AudioHandlers;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Must exist before the existing sources are added, because each new sender takes it
            // as its source endpoint.
            sourceEndpoint = new IPEndPoint(config.SystemAddress, RTPPort);
            // Each existing source must arrive with an Id equal to the current sender count, or
            // SourceRepository_SourceAdded throws and the start fails.
            foreach (var source in sourceRepository.Sources)
                SourceRepository_SourceAdded(this, source);

            sourceRepository.SourceAdded += SourceRepository_SourceAdded;
            sourceRepository.SourceRemoved += SourceRepository_SourceRemoved;

            destinationRepository.DestinationAdded += DestinationRepository_DestinationAdded;
            destinationRepository.DestinationRemoved += DestinationRepository_DestinationRemoved;

            foreach (var destination in destinationRepository.Destinations)
                DestinationRepository_DestinationAdded(this, destination);

            // One tick per packet, so a 1 ms packet time gives a period of 1000.
            timer.SetPeriod(PacketTimeMs * 1000); //uSec Period
            // The clock receives the same timer that drives the audio ticks.
            networkClock.Start(timer);
            // Ticks begin only after all current streams exist, so the first RTPTic already sees
            // them.
            timer.Start(RTPTic);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The order is receive, then handlers, then send. Handlers therefore see this tick's
        /// input, and whatever they write into sendBuffers leaves in the same tick.
        /// </summary>
        private void RTPTic()
        {
            lock (_bufferLock) // the streams and their buffers change together
            {
                ReceiveRTP();
                foreach (var handler in audioHandlers)
                {
                    // All handlers share the same arrays, so a later handler sees what an earlier
                    // one wrote into sendBuffers.
                    handler.AudioCallback(receiveBuffers, sendBuffers);
                }
                SendRTP();
            }
        }

        
        /// <summary>
        /// Relies on rtpSends and sendBuffers having equal length, which the add and remove
        /// handlers keep.
        /// </summary>
        private void SendRTP()
        {
            for (int i = 0; i < rtpSends.Length; i++)
            {
                rtpSends[i].SendData(sendBuffers[i]);
            }
        }

        private void ReceiveRTP()
        {
            for (int i = 0; i < rtpReceives.Length; i++)
            {
                var buffer = rtpReceives[i].ProcessBuffer();
                // Helpers.Ensure is given the packet length, and then exactly buffer.Length bytes
                // are copied from the start of the returned array.
                receiveBuffers[i] = Helpers.Ensure(receiveBuffers[i], buffer.Length);
                Buffer.BlockCopy(buffer, 0, receiveBuffers[i], 0, buffer.Length);
            }
        }
     
        
        private void SourceRepository_SourceAdded(object sender, Source e)
        {
            // With two senders, the next source must have Id 2. The check runs before the lock, so
            // a rejected source changes nothing.
            if (e.Id != rtpSends.Length)
                throw new ArgumentException("New sources must increment their id by 1");
            
            lock (_bufferLock)
            {
                e.PropertyChanged += Source_PropertyChanged;
                // Each sender gets a single destination endpoint built from the source's address
                // and port.
                RTPSend newSend = new RTPSend(sourceEndpoint, new[] { new IPEndPoint(e.DestinationAddress, e.DestinationPort) }) { BufferLengthMs = BufferLengthMs, PacketDurationMs = PacketTimeMs };
                newSend.WaveFormat = new WaveFormat(e.SampleRate, e.BitsPerSample, e.Channels);
                rtpSends = rtpSends.Push(newSend);
                // Bytes per packet = PacketDurationMs × AverageBytesPerSecond / 1000. For example,
                // 48000 Hz, 24-bit, 2 channels gives 288000 B/s, so 1 ms holds 288 bytes.
                sendBuffers = sendBuffers.Push(new byte[(int)newSend.PacketDurationMs * newSend.WaveFormat.AverageBytesPerSecond / 1000]);
                
                newSend.StartSending(false);
            }
        }

        private void Source_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var source = sender as Source;

            // Only an address or port change rebuilds the sender. Other property changes are
            // ignored, and the send buffer keeps its earlier size.
            if (e.PropertyName == nameof(Source.DestinationAddress) || e.PropertyName == nameof(Source.DestinationPort))
            {
                lock (_bufferLock)
                {

                    // The old sender is stopped and replaced at the same index, so the slot in
                    // sendBuffers stays paired with it.
                    var newSend = rtpSends[source.Id];
                    newSend.StopSending();
                    newSend = new RTPSend(sourceEndpoint, new[] { new IPEndPoint(source.DestinationAddress, source.DestinationPort) }) { BufferLengthMs = BufferLengthMs, PacketDurationMs = PacketTimeMs };
                    newSend.WaveFormat = new WaveFormat(source.SampleRate, source.BitsPerSample, source.Channels);
                    rtpSends[source.Id] = newSend;
                    newSend.StartSending(false);
                }
            }
        }

        private void SourceRepository_SourceRemoved(object sender, Source e)
        {
            // Only the last source can go. With three senders, only Id 2 is accepted, which keeps
            // Ids equal to array indexes.
            if (e.Id != (rtpSends.Length - 1))
                throw new ArgumentException("Sources must be removed from the tail");

            // Unsubscribing first means no address change can rebuild a sender that is about to be
            // popped.
            e.PropertyChanged -= Source_PropertyChanged;
            lock (_bufferLock)
            {
                // The sender is stopped before it and its buffer are popped, so no tick sends to
                // it afterward.
                rtpSends[e.Id].StopSending();
                rtpSends = rtpSends.Pop();
                sendBuffers = sendBuffers.Pop();
            }
        }

        private void DestinationRepository_DestinationAdded(object sender, Destination e)
        {
            // Same tail rule as for sources: the Id must equal the current receiver count.
            if (e.Id != rtpReceives.Length)
                throw new ArgumentException("New destinations must increment their id by 1");
            
            e.PropertyChanged += Destination_PropertyChanged;

            // Receivers take their buffer length in ms from the destination's BufferSize, unlike
            // senders, which all use BufferLengthMs.
            RTPReceive newReceive = new RTPReceive(new[] { new IPEndPoint(e.DestinationAddress, e.DestinationPort) }) { BufferLengthMs = e.BufferSize, PacketDurationMs = PacketTimeMs };
            newReceive.WaveFormat = new WaveFormat(e.SampleRate, e.BitsPerSample, e.Channels);

            lock (_bufferLock)
            {
                // Sized like a send buffer, one packet long. It is pushed before its receiver, and
                // both happen under the lock, so a tick sees either both or neither.
                receiveBuffers = receiveBuffers.Push(new byte[(int)newReceive.PacketDurationMs * newReceive.WaveFormat.AverageBytesPerSecond / 1000]);
                rtpReceives = rtpReceives.Push(newReceive);
            }
            newReceive.StartReceiving(false);
        }

        private void Destination_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var destination = sender as Destination;

            // Only address or port changes rebuild the receiver. It is stopped, replaced at the
            // same index, and started while the lock holds off ticks.
            if (e.PropertyName == nameof(Destination.DestinationAddress) || e.PropertyName == nameof(Destination.DestinationPort))
            {
                lock (_bufferLock)
                {

                    var newReceive = rtpReceives[destination.Id];
                    newReceive.StopReceiving();
                    newReceive = new RTPReceive(new[] { new IPEndPoint(destination.DestinationAddress, destination.DestinationPort) }) { BufferLengthMs = destination.BufferSize, PacketDurationMs = PacketTimeMs };
                    newReceive.WaveFormat = new WaveFormat(destination.SampleRate, destination.BitsPerSample, destination.Channels);
                    rtpReceives[destination.Id] = newReceive;
                    newReceive.StartReceiving(false);
                }
            }
        }

        private void DestinationRepository_DestinationRemoved(object sender, Destination e)
        {
            // Only the last destination can go, matching the push-only growth in
            // DestinationRepository_DestinationAdded.
            if (e.Id != (rtpReceives.Length - 1))
                throw new ArgumentException("Destinations must be removed from the tail");

            e.PropertyChanged -= Destination_PropertyChanged;
            lock (_bufferLock)
            {
                // The receiver is fetched before the pops so it can still be stopped once its slot
                // is gone.
                var linkedReceive = rtpReceives[e.Id];
                receiveBuffers = receiveBuffers.Pop();
                linkedReceive.StopReceiving();
                rtpReceives = rtpReceives.Pop();
            }
        }


        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The timer is disposed first, before the streams it drives are stopped.
            timer.Dispose();
            networkClock.Stop();
            sourceRepository.SourceAdded -= SourceRepository_SourceAdded;
            sourceRepository.SourceRemoved -= SourceRepository_SourceRemoved;
            destinationRepository.DestinationAdded -= DestinationRepository_DestinationAdded;
            destinationRepository.DestinationRemoved -= DestinationRepository_DestinationRemoved;

            foreach (var receive in rtpReceives)
            {
                receive.StopReceiving();
            }
            foreach (var send in rtpSends)
            {
                send.StopSending();
            }
            // Handlers are removed from the sources and destinations present now. StartAsync
            // subscribes them again for each one it adds.
            foreach (var source in sourceRepository.Sources)
                source.PropertyChanged -= Source_PropertyChanged;
            foreach (var destination in destinationRepository.Destinations)
                destination.PropertyChanged -= Destination_PropertyChanged;
            rtpSends = new RTPSend[0]; // StartAsync adds them all again
            rtpReceives = new RTPReceive[0];
            receiveBuffers = new byte[0][];
            sendBuffers = new byte[0][];

            return Task.CompletedTask;
        }
    }
}
