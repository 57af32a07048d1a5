/*
 * Advertises each source as an RTSP service over multicast DNS on the interfaces that own
 * SystemAddress. The multicast service starts in the constructor, so incoming queries are answered
 * from then on. Start only adds one round of announcements until Stop. For each source, an
 * announcement is a probe-style query carrying an SRV record plus a response with PTR records. A
 * question naming a source's full service name gets a fuller answer with SRV, A, NSEC, TXT, PTR
 * and HTTP records. A question for the RAVENNA session subtype triggers the announcements for all
 * sources again.
 */
using Makaretu.Dns;
using System.Net;
using System.Net.NetworkInformation;

namespace PelreMex
{
    internal class MDNSAdvertiser
    {
        bool isRunning;
        MulticastService mdns;
        SourceRepository _sourceRepository;
        AES67Config _config;

        internal MDNSAdvertiser(AES67Config config, SourceRepository sourceRepository) {
            _config = config;
            // Whatever the library passes, the filter returns only the interfaces with a unicast
            // address equal to SystemAddress. The list is empty if no local interface has it.
            mdns = new MulticastService(sender =>
            {
                return GetNetworkInterfacesBySourceIp(_config.SystemAddress);
            });
            _sourceRepository = sourceRepository;

            mdns.NetworkInterfaceDiscovered += (s, e) =>
            {
                foreach (var ni in e.NetworkInterfaces)
                {
                }
            };
            mdns.QueryReceived += OnQueryReceived;
            mdns.AnswerReceived += OnAnswerReceived;
            // Started here rather than in Start, so OnQueryReceived can respond even before Start
            // or after Stop resets isRunning.
            mdns.Start();
        }

    public static IEnumerable<NetworkInterface> GetNetworkInterfacesBySourceIp(IPAddress sourceIPAddress)
    {
        // Exact address equality is used, so only an interface carrying that same address form
        // matches.
        return NetworkInterface.GetAllNetworkInterfaces()
                               .Where(ni => ni.GetIPProperties().UnicastAddresses
                                               .Any(ua => ua.Address.Equals(sourceIPAddress)));
    }


        public void Start()
        {
            // Repeated Start calls announce only once until Stop clears the flag.
            if (!isRunning)
            {
                SendAllSources();
                isRunning = true;
            }
        }
        private void SendAllSources()
            {
                foreach (var source in _sourceRepository.Sources)
                {
                    // Null entries in the source list are skipped, here and in
                    // IsQueryForAdvertisedService.
                    if (source != null)
                    {
                        AdvertiseService(source.Name, _config.RTSPPort, "_rtsp._tcp");
                        AdvertiseStandardQueryResponse(source.Name, _config.RTSPPort, "_rtsp._tcp");
                    }
                }
            }


        /// <summary>
        /// Sent as a query (QR false) with a question of type ANY and the proposed SRV in the
        /// authority section, the form of an mDNS probe for the name.
        /// </summary>
        private void AdvertiseService(string serviceName, int port, string serviceType)
        {
            Message message = new Message
            {
                QR = false
            };

            var fullServiceName = $"{serviceName}@{_config.SystemName}.{serviceType}.local";

            var srv = new SRVRecord
            {
                Name = fullServiceName,
                Target = $"{_config.SystemName}.local",
                Port = (ushort)port,
                Priority = 0,
                Weight = 0,
                Type = DnsType.SRV
            };
            message.AuthorityRecords.Add(srv);

            var question = new Question
            {
                Name = $"{serviceName}@{_config.SystemName}._rtsp._tcp.local",
                Type = DnsType.ANY,
                Class = DnsClass.IN
            };
            message.Questions.Add(question);

            mdns.SendQuery(message);
        }

        /// <summary>
        /// The response flags are set, but it goes out through SendQuery, as the probe does.
        /// </summary>
        private void AdvertiseStandardQueryResponse(string serviceName, int port, string serviceType)
        {
            Message response = new Message
            {
                QR = true,
                AA = true,
                RA = true
            };

            // Create PTR record for the service instance name
            var ptr = new PTRRecord
            {
                Name = "_ravenna_session._sub._rtsp._tcp.local",
                DomainName = $"{serviceName}@{_config.SystemName}._rtsp._tcp.local",
                TTL = TimeSpan.FromSeconds(120),
                Class = DnsClass.IN
            };

                       // Listed under both the RAVENNA session subtype and plain _rtsp._tcp, with
                       // a 120 s TTL, so browsers of either name find the instance.
                       var rtsp_ptr = new PTRRecord
            {
                Name = "_rtsp._tcp.local",
                DomainName = $"{serviceName}@{_config.SystemName}._rtsp._tcp.local",
                TTL = TimeSpan.FromSeconds(120),
                Class = DnsClass.IN
            };

            response.Answers.Add(ptr);
            response.Answers.Add(rtsp_ptr);
            mdns.SendQuery(response);
        }

        // Handle incoming mDNS queries and respond accordingly
        private void OnQueryReceived(object sender, MessageEventArgs e)
        {
            foreach (var question in e.Message.Questions)
            {
                // Labels are joined with dots and compared case-insensitively against each
                // source's full service name.
                if (IsQueryForAdvertisedService(string.Join(".", question.Name.Labels)))
                {
                    RespondToQuery( string.Join(".", question.Name.Labels));
                }

                // Checked independently of the test above and compared case-sensitively, so one
                // question can trigger both replies.
                if (string.Join(".", question.Name.Labels) == "_ravenna_session._sub._rtsp._tcp.local")
                {
                    SendAllSources();
                }
            }
        }

        /// <summary>
        /// Returns on the first source whose full service name matches, and false when there are no
        /// sources.
        /// </summary>
        private bool IsQueryForAdvertisedService(string queryName)
        {
            foreach (var source in _sourceRepository.Sources)
            {
                if (source != null)
                {
                    string fullServiceName = $"{source.Name}@{_config.SystemName}._rtsp._tcp.local";
                    if (queryName.Equals(fullServiceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Respond to mDNS queries with the advertised service details
        private void RespondToQuery(string queryName)
        {
            Message answer = new Message
            {
                QR = true,
                AA = true,
                RA = true
            };

            // Create SRV record for the service
            var srv = new SRVRecord
            {
                Name = queryName,
                Target = $"{_config.SystemName}.local",
                Port = (ushort)_config.RTSPPort,
                Priority = 0,
                Weight = 0,
                Type = DnsType.SRV
            };

            answer.Answers.Add(srv);

            // Send A record
            var address = _config.SystemAddress;
            // Ties the host name to SystemAddress. This is the same address that
            // GetNetworkInterfacesBySourceIp uses to choose interfaces.
            var aRecord = new ARecord
                {
                    Name = $"{_config.SystemName}.local",
                    TTL = TimeSpan.FromMinutes(2),
                    Address = address,
                };
                answer.Answers.Add(aRecord);

            // NSEC Record

            var nsecRecord = new NSECRecord
            {
                Name = $"{_config.SystemName}.local",
                TTL = TimeSpan.FromMinutes(2),
                Types = new List<DnsType> { DnsType.A }
            };

            answer.Answers.Add(nsecRecord);

 // MDNS Config Record
            var txtRecord = new TXTRecord
            {
                Name = $"{_config.SystemName}._http._tcp.local",
                TTL = TimeSpan.FromMinutes(75),
                Strings = { "" }  // No additional text
            };
            answer.Answers.Add(txtRecord);

            // PTR Record for MDNS services
            var httpServicePTR = new PTRRecord
            {
                Name = "_services._dns-sd._udp.local",
                DomainName = "_http._tcp.local",
                TTL = TimeSpan.FromMinutes(75)
            };

            // PTR Record for Http Service
            var httpPTR = new PTRRecord
            {
                Name = "_http._tcp.local",
                DomainName = $"{_config.SystemName}._http._tcp.local",
                TTL = TimeSpan.FromMinutes(75)
            };

            // PTR Record for Reverse IP
            var reversePTR = new PTRRecord
            {
                Name = GetReverseIPAddress(address),
                DomainName = $"{_config.SystemName}.local",
                TTL = TimeSpan.FromMinutes(2)
            };

            // PTR Record for RTSP Service
            var rtspServicePTR = new PTRRecord
            {
                Name = "_services._dns-sd._udp.local",
                DomainName = "_rtsp._tcp.local",
                TTL = TimeSpan.FromMinutes(75)
            };

            answer.Answers.Add(httpServicePTR);
            answer.Answers.Add(httpPTR);
            answer.Answers.Add(reversePTR);
            answer.Answers.Add(rtspServicePTR);

            // SRV Record for the system's HTTP service
            var systemSRV = new SRVRecord
            {
                Name = $"{_config.SystemName}._http._tcp.local",
                Target = $"{_config.SystemName}.local",
                Port = 80,
                Priority = 0,
                Weight = 0,
                TTL = TimeSpan.FromMinutes(2)
            };

            answer.Answers.Add(systemSRV);

            mdns.SendAnswer(answer, true);
        }

                        /// <summary>
                        /// A dotted address a.b.c.d becomes d.c.b.a.in-addr.arpa. Only IPv4 text
                        /// splits into octets this way.
                        /// </summary>
                        private string GetReverseIPAddress(IPAddress ipAddress) {
           var reversedIP = ipAddress.ToString().Split('.').Reverse();
            return string.Join(".", reversedIP) + ".in-addr.arpa";
        }

        private void OnAnswerReceived(object sender, MessageEventArgs e)
        {
            foreach (var answer in e.Message.Answers)
            {
               
            }
        }

        public void Stop()
        {
            // Stops the multicast service only if Start ran. The query handlers subscribed in the
            // constructor remain attached.
            if (isRunning)
            {
                mdns.Stop();
                isRunning = false;
            }
        }
    }
}
