#!/usr/bin/env python3
"""Stand-in for the instrument gateway, a cloud service that can't be had here.

It knows the routes that the clients in src/ call, each with the method the client sends, and
answers what the client's result type reads: an array, true, or an object. A route that the
clients send with the token answers 401 unless the adaptgwauthtoken header holds a token of the
form FormatForHeader makes. It prints one line per request; GET /_stub/last gives the last one.

It also starts moto's S3 server, and its data manager upload routes do the real work there:
initiate creates the bucket and a multipart upload, complete completes it with the posted ETags.

Usage: gateway.py PORT S3PORT
"""
import json
import logging
import sys
import uuid

import boto3
from botocore.exceptions import ClientError
from flask import Flask, Response, jsonify, request
from moto.server import ThreadedMotoServer

OBJECT, ARRAY, TRUE = {}, [], True
BUCKET = 'datamanager'
aws = {}  # the boto3 clients on moto's server, made at start
upload_keys = {}  # uploadId -> key


def initiate(key):
    try:
        aws['s3'].head_bucket(Bucket=BUCKET)
    except ClientError:
        aws['s3'].create_bucket(Bucket=BUCKET)
    upload_id = aws['s3'].create_multipart_upload(Bucket=BUCKET, Key=key)['UploadId']
    upload_keys[upload_id] = key
    credentials = aws['sts'].get_session_token()['Credentials']
    return {'uploadId': upload_id, 'key': key, 'bucketName': BUCKET,
            'credentials': {'accessKeyId': credentials['AccessKeyId'],
                            'secretAccessKey': credentials['SecretAccessKey'],
                            'sessionToken': credentials['SessionToken']}}


def initiate_evidence():
    body = request.get_json()
    return initiate('%s/%s' % (body['parentAssetId'], body['filename']))


def initiate_service_folder():
    return initiate('servicefolder/' + request.get_json()['filename'])


def complete():
    upload_id = request.args['uploadId']
    parts = sorted(({'PartNumber': int(number), 'ETag': etag} for number, etag in request.get_json()['etags'].items()),
                   key=lambda part: part['PartNumber'])
    try:
        aws['s3'].complete_multipart_upload(Bucket=BUCKET, Key=upload_keys[upload_id], UploadId=upload_id,
                                            MultipartUpload={'Parts': parts})
    except ClientError as error:
        return {'message': str(error)}, error.response['ResponseMetadata']['HTTPStatusCode']
    return {'key': upload_keys[upload_id]}


# (method, path, the client sends the token, answer); paths under /gw/inst/ unless they start with /
ROUTES = [
    # GwClient, no token
    ('GET', 'values/system', False, OBJECT),
    ('POST', 'usercredential/ValidateUserCredential', False, OBJECT),
    ('GET', 'usercredential/getuserdetailsbyemailId', False, OBJECT),
    ('POST', 'newinstrument/register', False, OBJECT),
    ('POST', 'device/<device_id>/migrate', False, OBJECT),
    ('GET', 'healthcheck', False, OBJECT),
    ('POST', 'loganonymousmmgw/LogMMEvent', False, TRUE),
    ('POST', 'loganonymousmmgw/LogMMError', False, TRUE),
    # GwClient, with the token
    ('GET', 'userdetail/userdetailsbyname', True, OBJECT),
    ('POST', 'infogw/Update', True, OBJECT),
    ('POST', 'infogw/UpdateAlmanacState', True, OBJECT),
    ('GET', 'infogw/UpdateEulaAcceptance', True, OBJECT),
    ('POST', 'infogw/RenameDevice', True, OBJECT),
    ('POST', 'infogw/UpdateConfiguredInstruments', True, OBJECT),
    ('POST', 'infogw/unregisterinstrument', True, OBJECT),
    ('POST', 'infogw/LinkUser', True, OBJECT),
    ('POST', 'infogw/LoginUser', True, OBJECT),
    ('POST', 'infogw/unlinkuser', True, OBJECT),
    ('POST', 'infogw/UpdateServiceBundleUploadStatus', True, OBJECT),
    ('POST', 'infogw/addinstevents', True, OBJECT),
    ('GET', 'infogw/mydetails', True, OBJECT),
    ('POST', 'infogw/agentservicedisconnectstatus', True, TRUE),
    ('POST', 'logmmgw/LogMMEvent', True, TRUE),
    ('POST', 'logmmgw/LogMMError', True, TRUE),
    ('GET', 'symptomcode/getselectedsymptomcodes', True, ARRAY),
    ('GET', 'symptomcode/getsymptomcodesbymaterialid', True, OBJECT),
    ('POST', 'signatures/savesignature', True, OBJECT),
    ('POST', 'signatures/servicebundleuploadstatus', True, OBJECT),
    ('POST', 'signatures/saveuserdevicedetails', True, OBJECT),
    ('GET', 'servicerequest/checkinstrumenterrorstatus', True, OBJECT),
    ('POST', 'requestsupport/getInventoryTargetRecords', True, ARRAY),
    ('GET', 'datamanagergw/getquota', True, OBJECT),
    ('GET', 'datamanagergw/getfoldertree', True, OBJECT),
    ('GET', 'datamanagergw/ListRootFolders', True, OBJECT),
    ('GET', 'datamanagergw/GetPathToRoot', True, ARRAY),
    ('GET', 'datamanagergw/ListAssetsInFolder/', True, OBJECT),
    ('GET', 'datamanagergw/GetAssetDetail/', True, OBJECT),
    ('POST', 'datamanagergw/getdownloadurl', True, OBJECT),
    ('POST', 'datamanagergw/createfolder', True, OBJECT),
    ('POST', 'datamanagergw/updatefilemetadata', True, OBJECT),
    ('POST', 'datamanagergw/initiatemultipartupload', True, initiate_evidence),
    ('POST', 'datamanagergw/initiateuploadtoservicefolder', True, initiate_service_folder),
    ('POST', 'datamanagergw/CompleteMultipartUpload', True, complete),
    ('GET', 'device/security/users', True, OBJECT),
    ('GET', 'device/security/linkedusers', True, OBJECT),
    # GwClient.Forward and TngGwClient.Send
    ('POST', 'ext/forward', True, OBJECT),
    # GwDcClient
    ('POST', 'newinstrument/registerdc', False, OBJECT),
    ('POST', 'infogw/RemoteLinkUserDc', True, OBJECT),
    ('POST', 'deviceconnect/infogw/MigrateMongoCollectionsDc', True, OBJECT),
    ('POST', 'deviceconnect/infogw/LinkUser', True, OBJECT),
    ('POST', 'deviceconnect/infogw/LoginUser', True, OBJECT),
    ('POST', 'deviceconnect/infogw/RenameDevice', True, OBJECT),
    ('POST', 'deviceconnect/infogw/ModifyUserRole', True, OBJECT),
    ('POST', 'deviceconnect/infogw/RemoteModifyUserRole', True, OBJECT),
    ('POST', 'deviceconnect/infogw/UnregisterInstrument', True, OBJECT),
    ('POST', 'deviceconnect/infogw/UnlinkUser', True, OBJECT),
    # AnonymousGwClient
    ('GET', 'fileextension/filetypes', False, ARRAY),
    # DIClient on its raw base: Send, then the caller's own paths with the caller's headers
    ('POST', '/di/forward', False, OBJECT),
    ('GET', '/di/<path:action>', True, OBJECT),
    ('POST', '/di/<path:action>', True, OBJECT),
    ('PUT', '/di/<path:action>', True, OBJECT),
    ('DELETE', '/di/<path:action>', True, OBJECT),
]

app = Flask(__name__)
last_request = ['']


def token_ok():
    try:
        token = json.loads(request.headers.get('adaptgwauthtoken', ''))
        uuid.UUID(token['DeviceId'])
        return all(token.get(name) for name in ('UserPrincipalId', 'MasterToken', 'Username'))
    except (ValueError, KeyError, TypeError, AttributeError):
        return False


@app.before_request
def log_request():
    if request.path == '/_stub/last':
        return
    last_request[0] = '%s %s token=%s body=%d' % (
        request.method, request.full_path.rstrip('?'),
        'yes' if 'adaptgwauthtoken' in request.headers else 'no', len(request.get_data()))
    print(last_request[0], flush=True)


@app.get('/_stub/last')
def last():
    return Response(last_request[0], mimetype='text/plain')


def route(answer, needs_token):
    def view(**_):
        if needs_token and not token_ok():
            return jsonify({'message': 'no valid adaptgwauthtoken'}), 401
        return answer() if callable(answer) else jsonify(answer)
    return view


for index, (method, path, needs_token, answer) in enumerate(ROUTES):
    rule = path if path.startswith('/') else '/gw/inst/' + path
    app.add_url_rule(rule, 'route%d' % index, route(answer, needs_token), methods=[method])

if __name__ == '__main__':
    logging.getLogger('werkzeug').setLevel(logging.ERROR)
    ThreadedMotoServer(ip_address='127.0.0.1', port=int(sys.argv[2])).start()
    for service in ('s3', 'sts'):
        aws[service] = boto3.client(service, endpoint_url='http://127.0.0.1:' + sys.argv[2], region_name='us-east-1',
                                    aws_access_key_id='gateway', aws_secret_access_key='gateway')
    app.run(host='127.0.0.1', port=int(sys.argv[1]), threaded=True)
