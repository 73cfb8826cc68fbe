// Stand-in for the RALVAVAN server-list web service: answers the proxy's RalvavanSQL call
// (document/literal SOAP, namespace http://tempuri.org/) with the DataSet read from a servers data
// file, serialized as an ASMX service serializes one (schema, then diffgram). Where the file
// can't be read, the DataSet's one table is named "Error" and holds the reason.
using System.Data;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

namespace RalvavanStubs;

sealed class ServerListService(string serversFile)
{
    public void Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    // The caller went away: the next call is served as usual.
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }) { IsBackground = true }.Start();
    }

    void Answer(HttpListenerContext context)
    {
        // The file is read again for every call, so a changed file is served at once.
        var ds = new DataSet("Servers");
        try
        {
            ds.ReadXml(serversFile);
            if (ds.Tables.Count == 0) throw new InvalidDataException(serversFile + " holds no table.");
        }
        catch (Exception ex)
        {
            ds = new DataSet("Servers");
            DataTable error = ds.Tables.Add("Error");
            error.Columns.Add("Message");
            error.Rows.Add(ex.Message);
        }
        context.Response.ContentType = "text/xml; charset=utf-8";
        using (XmlWriter w = XmlWriter.Create(context.Response.OutputStream, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) }))
        {
            w.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
            w.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
            w.WriteStartElement("RalvavanSQLResponse", "http://tempuri.org/");
            w.WriteStartElement("RalvavanSQLResult", "http://tempuri.org/");
            ((IXmlSerializable)ds).WriteXml(w);
            w.WriteEndDocument();
        }
        context.Response.Close();
    }
}
