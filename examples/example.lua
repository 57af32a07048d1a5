-- Example script for the lua example, e.g.
--   dotnet run --project examples -- lua examples/example.lua ondata DataReceivedUtf8 tcpserver:5000
--   dotnet run --project examples -- lua examples/example.lua onaxia AxiaDataReceived axia

function onstart()
  Log("example started")
end

-- DataReceivedUtf8: (channel info, channel id, text), a timer tick with empty text; scripts bound to the timer itself get (channel id, nil)
function ondata(info, channel, text)
  if text == nil then
    Log("timer tick from channel " .. tostring(info))
  else
    Log("channel " .. channel .. " received: " .. text)
    if string.find(text, "alert") then
      Email("Alert", text, "studio@example.com")
    end
  end
end

-- AxiaDataReceived: (channel id, list of parsed node lines)
function onaxia(channel, lines)
  for i = 0, lines.Count - 1 do
    local port = lines[i].Response.PORT or lines[i].Response.LocalPort
    Log("axia " .. lines[i].TypeEnum:ToString() .. " port " .. tostring(port) .. ", GPI 1 pin 1 high: " .. tostring(GetGPI(1)[0]))
  end
end

function onstop()
  Log("example stopping")
end
