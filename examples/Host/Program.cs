using System;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TiaOpennessWrapper;

// Plays the front end: reads lines "Method {json}" from standard input, sends each to the
// connector as the front end's bag, and prints the result as JSON.
TiaConnector connector = new TiaConnector();
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    int space = line.IndexOf(' ');
    string method = space < 0 ? line : line.Substring(0, space);
    string json = space < 0 ? "{}" : line.Substring(space + 1);
    IDictionary<string, object> request = new ExpandoObject();
    request["method"] = method;
    request["parameters"] = JsonConvert.DeserializeObject<ExpandoObject>(json, new ExpandoObjectConverter());
    object result = await connector.Invoke(request);
    Console.WriteLine(JsonConvert.SerializeObject(result));
}
