; gxs_trading_grid.s: the Lorbetor-FTP script that the LorbetorGXSTG service runs.
; TradingGridWizard installs both. It exchanges EDI files with GXS Trading Grid, with the
; settings that the wizard saved, until the service stops. Beside the commands that the
; wizard sends, it uses GETREG, SETVAR, IFSTRCMP, IFERROR, GOTO, :labels, GETNEXTFILE,
; DELFILE, WORKINGDIR and PAUSE; %name% stands for a variable's value and %lasterror%
; for why the last command failed.
;

; The wizard's settings
;
SETVAR key = 'HKEY_LOCAL_MACHINE\SOFTWARE\Lorbetor-FTP\GXS Trading Grid'
GETREG '%key%' 'GXS Server' /var=server
GETREG '%key%' 'GXS TG Directory' /var=dir
GETREG '%key%' 'GXS TG Poll Delay' /var=delay
GETREG '%key%' 'Use Email' /var=useemail
GETREG '%key%' 'SMTP Server' /var=smtpserver
GETREG '%key%' 'SMTP Username' /var=smtpuser
GETREG '%key%' 'SMTP Password' /var=smtppw
GETREG '%key%' 'SMTP To' /var=smtpto
GETREG '%key%' 'SMTP From' /var=smtpfrom
GETREG '%key%' 'SMTP SSL' /var=smtpssl
GETREG '%key%' 'SMTP Port' /var=smtpport

; Server type and port, as the Credentials page sets them for the server
;
SETVAR type = 'FTPSIMP'
SETVAR port = '6366'
IFSTRCMP '%server%' 'iftp.am.gxsics.com' GOTO plainftp
IFSTRCMP '%server%' 'iftp.eu.gxsics.com' GOTO plainftp
IFSTRCMP '%server%' 'sftp.tradinggrid.gxs.com' GOTO sftp
GOTO poll
:plainftp
SETVAR type = 'FTP'
SETVAR port = '21'
GOTO poll
:sftp
SETVAR type = 'SFTP'
SETVAR port = '22'

; Log on with the credentials saved with /savehost
;
:poll
FTPLOGON '%server%' /servertype=%type% /port=%port% /ibm /disable=MDTM /disable=SIZE /disable=FEAT /timeout=120 /savehost
IFERROR GOTO failed

; Send each file of the send folder, and remove it once it is sent
;
FTPCD 'send'
IFERROR GOTO failed
FTPCMD 'site parm='
IFERROR GOTO failed
FTPCMD 'site STANDARD=EDI'
IFERROR GOTO failed
:sendnext
GETNEXTFILE '%dir%\send\*' /var=file
IFERROR GOTO receive
SENDFILE '%file%' /nostatus
IFERROR GOTO failed
DELFILE '%file%'
IFERROR GOTO failed
GOTO sendnext

; Receive what waits into the directory itself
;
:receive
FTPCD 'receive'
IFERROR GOTO failed
FTPCMD 'site parm='
IFERROR GOTO failed
FTPCMD 'site parm=ALL'
IFERROR GOTO failed
WORKINGDIR '%dir%'
IFERROR GOTO failed
GETSITEFILE '*' /timeout=60
IFERROR GOTO logoff    ; nothing waits
RCVFILE '*' /type=ASCII /nostatus
IFERROR GOTO failed

:logoff
FTPLOGOFF
PAUSE /minutes=%delay%
GOTO poll

; Mail the failure where Use Email is true, as the Email Settings page tested it
;
:failed
SETVAR error = '%lasterror%'
IFSTRCMP '%useemail%' 'true' GOTO mail
GOTO logoff
:mail
CREATEMAIL 'Lorbetor-FTP Notifications' '%smtpfrom%' 'GXS Trading Grid' '%error%' ''
IFSTRCMP '%smtpuser%' '' GOTO mailnouser
IFSTRCMP '%smtppw%' '' GOTO mailnouser
SENDMAIL '%smtpserver%' '' '%smtpto%' %smtpssl% /port=%smtpport% /user='%smtpuser%' /pw='%smtppw%'
GOTO logoff
:mailnouser
SENDMAIL '%smtpserver%' '' '%smtpto%' %smtpssl% /port=%smtpport%
GOTO logoff
