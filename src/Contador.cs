using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace M3U8downloader{
//counter of downloaded m3u8 parts
class Contador {
	//number of downloaded m3u8 parts
	private int n;
	/// <summary>
	/// Reads without a lock, so the wait loop may see a value that is one step behind.
	/// </summary>
	public int get(){
	return n;
	}

	/// <summary>
	/// Not atomic; concurrent callers must hold a lock, as sumaDescargado does.
	/// </summary>
	public void Add(){
	n++;
	}	

	public void Remove(){
	n--;
	}

}



	

	class MainClass {




	//tsMuxeR path
	public static string tsmuxerfile="";
	
	//total parts added counter
	public static Contador totalDescargados=new Contador();
	
	//parts that could not be downloaded
	public static Contador totalFallidos=new Contador();
	


	public static void Main (string[] cmdLine)
	{	
	string url="a";
	string nombre="b";
	
	Console.WriteLine("M3U8-Downloader V0.1 - http://www.videotool.example");
	Console.WriteLine("");

	//search tsMuxeR
	if(File.Exists("tsMuxeR/tsMuxeR.exe")){
	tsmuxerfile="tsMuxeR/tsMuxeR.exe";
	}else if (File.Exists("tsMuxeR.exe")){
	tsmuxerfile="tsMuxeR.exe";
	}
	
	//tsMuxeR not found
	if(tsmuxerfile==""){
	Console.WriteLine("Please download tsMuxeR and place tsMuxeR.exe in the directory:");
	Console.WriteLine(Directory.GetCurrentDirectory());
	Console.WriteLine("");
	Console.WriteLine("Download it here:");
	Console.WriteLine("http://www.videohelp.com/tools/tsMuxeR");
	return;
	}

	//get the url of the m3u8 file using the server
	if(cmdLine.Length==0){
	Console.WriteLine("To use it go to");
	Console.WriteLine("http://127.0.0.1:25430/http://xxxxxxx.com/path/file.m3u8");
	Console.WriteLine("");
	
	//Get file via builtin web server
	Console.WriteLine("Starting server at \"127.0.0.1:25430\"...");
	var tcpListener = new TcpListener(IPAddress.Loopback, 25430);
	tcpListener.Start();
	using (TcpClient client = tcpListener.AcceptTcpClient())
	using (NetworkStream stream = client.GetStream())
	using (StreamReader reader = new StreamReader(stream))
	using (StreamWriter writer = new StreamWriter(stream)){
	string ruta=Directory.GetCurrentDirectory()+ "\\";
	string ruta2  =ruta.Replace('\\', '/');

	Console.WriteLine("The file will be saved here:");
	Console.WriteLine(ruta);
	Console.WriteLine("");


    
	string response="Downloading your file. It will be saved in:<br><a href=\"file:///"+ruta2+"\">" + ruta2+"</a><p>Please see the console window for more information.<p>When the download is complete, a folder with the video will be open.";

	url = reader.ReadLine();
	int finRuta=url.IndexOf(" ",6);
	// The match is case-sensitive, so the uppercase "HTTP/1.1" is not matched. With no "http" in
	// the path, url keeps the whole request line and download rejects it.
	int inicioRuta = url.IndexOf("http");
	if(inicioRuta!=-1){
	url=url.Substring(inicioRuta,finRuta-inicioRuta);
	}

	writer.WriteLine("HTTP/1.1 200 OK");
	writer.WriteLine("Connection: Close");
	writer.WriteLine("Content-Type: text/html");
	writer.WriteLine("Content-Length: " + response.Length);
	writer.WriteLine("");
	writer.WriteLine(response);
    	}
    	tcpListener.Stop();
	
	
	// An empty name makes download pick a free videoN.mp4 in the current directory.
	download(url,"");
	return;
	}
	
	
	//file url and local path
	if(cmdLine.Length!=2){
	Console.WriteLine("Usage: M3U8-Downloader <u3m8 File URL> <out file>");
	Console.WriteLine("Example: M3U8-Downloader http://web.com/video.m3u8 c:\\myvideo.mp4");
	return;
	}
	
	url = cmdLine[0];
	nombre = cmdLine[1];
	download(url,nombre);
	}//main





	
	//download file in the background, used for each m3u8 part
	public static void DownLoadFileInBackground(string address, string nombre) {
	    WebClient client = new WebClient();
	    Uri uri = new Uri(address);
	    client.DownloadFileCompleted += new AsyncCompletedEventHandler(sumaDescargado);
		client.DownloadFileAsync(uri, nombre);
	}//DownLoadFileInBackground
	
	public static void sumaDescargado(object sender, AsyncCompletedEventArgs e)
	{
	    // Completion handlers can run on several threads at once. Failed parts are also counted as
	    // finished, so the wait loop in download still ends.
	    lock (totalDescargados) {
		if(e.Error!=null || e.Cancelled){
		totalFallidos.Add();
		}
		totalDescargados.Add();
	    }
	}
	

	public static bool download(string url, string nombre) {
	//url not valid
	if (url.IndexOf("http://")!=0 && url.IndexOf("https://")!=0){
	Console.WriteLine("Invalid url. It must start with \"http://\" or \"https://\"");
	return false;
	}
	
	string myStringWebResource="";
	//download m3u8
	try {
	
	WebClient myWebClient = new WebClient();
	
			myStringWebResource = myWebClient.DownloadString(url);
		}catch (Exception) {
		Console.WriteLine("could not download \"" + url + "\"");
		return false;
		}		

	
	
	// Without this, CRLF playlists would leave a trailing '\r' in every matched URL.
	myStringWebResource=myStringWebResource.Replace("\r",String.Empty);

	//RegEx used to capture the content
	Regex rx = new Regex("^[a-zA-Z0-9/\\-](.*?)$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Multiline);

	MatchCollection matches = rx.Matches(myStringWebResource);
	string tempFolder="";

	if (matches.Count>0){
	
	// Only the first entry is checked for ".ts".
	if(matches[0].Value.IndexOf(".ts")<0){
	Console.WriteLine("m3u8 lists Unsupported or no .ts files present");
	return false;
	}
	
	//temporal folder to save the parts
	tempFolder="temp0";
		int n=1;
		while(Directory.Exists(tempFolder)){
		tempFolder="temp"+n;
		n++;
		}
		
	Directory.CreateDirectory(tempFolder);
		
	//if the file path is not full, change  it
	string urlParcial="";
	// The base URL is taken from the first entry and applied to every entry.
	if(matches[0].Value.IndexOf("http")!=0){
		//link relative to the server root
		if(matches[0].Value.IndexOf("/")==0){
		int finHost=url.IndexOf("/", url.IndexOf("//")+2);
		if(finHost<0){
		finHost=url.Length;
		}
		urlParcial=url.Substring(0, finHost);
		//local link
		}else{
		urlParcial=url.Substring(0, url.LastIndexOf("/"))+"/";
		}
	}
	
	Console.WriteLine("Number of parts: "+matches.Count);
	int i=0;
	//download all file parts, in order, use http as protocol
	foreach (Group match in matches)
	{
	// Files are named by playlist position, so the join order does not depend on which download
	// finishes first.
	DownLoadFileInBackground(urlParcial+match.Value,tempFolder+"/part"+i+".ts");
	i++;
	}

	
	
	}else{
	Console.WriteLine("Unsupported m3u8 format");
	return false;
	}

	//wait until all parts are downloaded, show advance bar
	while(totalDescargados.get()!=matches.Count){
	// Integer percent; for example, 7 of 20 gives 35.
	int porciento=totalDescargados.get()*100/matches.Count;
	Console.WriteLine("Parts downloaded: "+totalDescargados.get()+" of "+matches.Count+" - " +porciento+"%");
	Thread.Sleep(1000);
	}

	if(totalFallidos.get()>0){
	Console.WriteLine("could not download "+totalFallidos.get()+" of "+matches.Count+" parts");
	Directory.Delete(tempFolder, true);
	return false;
	}
	Console.WriteLine("Downloaded");



	


	
	//unir archivos con tsmuxer

	ProcessStartInfo tsmuxArgs = new ProcessStartInfo();
	tsmuxArgs.CreateNoWindow = false;
	tsmuxArgs.UseShellExecute = false;
	tsmuxArgs.RedirectStandardOutput = true;
	tsmuxArgs.FileName = tsmuxerfile;
	tsmuxArgs.WindowStyle = ProcessWindowStyle.Hidden;
	// This first run on a single part only lists its tracks; the output is parsed below.
	tsmuxArgs.Arguments = tempFolder+"/part0.ts";
	
	
	
	//create the left part of the meta file, it contains all the parts to join	
	string aux="";
	for(int i=0;i<matches.Count;i++){
	// For 3 parts this builds "temp0/part0.ts"+"temp0/part1.ts"+"temp0/part2.ts".
	aux=aux+"\""+tempFolder+"/part"+i+".ts\"";
	if(i!=matches.Count-1){
	aux=aux+"+";
	}
	}

	//create the meta file
	string metaFile="MUXOPT --no-pcr-on-video-pid --new-audio-pes --vbr  --vbv-len=500 \n"
	;
	string trackID="";
	string streamID="";

	//tsMuxeR execute
	using (Process p= Process.Start(tsmuxArgs))
	{
	while(p.StandardOutput.EndOfStream==false){
	string linea=p.StandardOutput.ReadLine();
	Console.WriteLine(linea);
	
	if(linea.IndexOf("Track ID:")==0){
	// Assumes the value starts at column 13 of the tsMuxeR output.
	trackID=linea.Substring(13,linea.Length-13);
	}else if (linea.IndexOf("Stream ID:")==0){
	streamID=linea.Substring(13,linea.Length-13);
	
	if(streamID.IndexOf("AAC")!=-1 || streamID.IndexOf("MP3")!=-1){
	metaFile=metaFile+ streamID+", "+aux +", track="+trackID+" \n";	
	}else{
	//get the fps of the streams to put it in the metafile
	linea=p.StandardOutput.ReadLine();
	Console.WriteLine(linea);
	int fpsIndex=linea.IndexOf("Frame rate:");
	// Skips the 12 characters of "Frame rate: " and drops the last character.
	string fps  = linea.Substring(12+fpsIndex,linea.Length-12-fpsIndex-1);

	if(fps.IndexOf("not")!=-1)
	{
			
	// When no rate is reported, 23.976 is forced.
	metaFile=metaFile+ streamID+", "+aux +", fps=23.976, insertSEI, contSPS, track="+trackID+" \n";	
	
	}else{
	metaFile=metaFile+ streamID+", "+aux +", insertSEI, contSPS, track="+trackID+" \n";	
	}



	}
	}
	
	
	}
	p.WaitForExit();
	}



	//save metafile
	System.IO.File.WriteAllText(tempFolder + "/meta.meta", metaFile);

	Console.WriteLine("Meta file for tsMuxeR generated");
	tsmuxArgs.Arguments = tempFolder + "/meta.meta "+tempFolder+"/res.ts";
	
    		try {
	
	//join meta and part files
	using (Process p= Process.Start(tsmuxArgs))
	{
	while(p.StandardOutput.EndOfStream==false){
	string linea=p.StandardOutput.ReadLine();
	Console.WriteLine(linea);
	}
	p.WaitForExit();
	}
    
    } catch (IOException e) {
        Console.WriteLine(e);
        return false;
    }

	int error=0;
	//final file generation
	while(error<5 && File.Exists(tempFolder+"/res.ts")){
	try {
	//save file as mp4
	if(nombre==""){
	nombre="video.mp4";
	int n=1;
	//if the file exists, it changes the name
	while(File.Exists(nombre)){
	nombre="video"+n+".mp4";
	n++;
	}
	}
	
	int m=1;
	// A name that already exists, even one given by the user, is replaced by a free videoN.mp4.
	while(File.Exists(nombre)){
	nombre="video"+m+".mp4";
	m++;
	}
	File.Move(tempFolder + "/res.ts", nombre);
	
	Console.WriteLine("Done!");
	//delete temp dir
	Directory.Delete(tempFolder, true);
	
	//open user folder
	 String rootFolder = Environment.GetEnvironmentVariable("WINDIR");
	Process process =new Process();
       process.StartInfo.FileName = rootFolder+"/explorer.exe"; 
       process.StartInfo.Arguments = Directory.GetCurrentDirectory(); 
       process.Start(); 

    
    } catch (IOException e) {
        Console.WriteLine(e);
	Thread.Sleep(1000);
	error++;
	//if an error happens, try again
    }
}


	return true;
	
	
	
	
	
	
	}//download
	}//MainClass
	}//M3U8
